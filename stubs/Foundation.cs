// Stand-in for WinRT's Windows.Foundation async types and for the System.Runtime.WindowsRuntime
// extensions that await them, which Mono lacks: each operation here wraps a Task.
namespace Windows.Foundation
{
    public interface IAsyncAction { }

    public interface IAsyncOperation<TResult> { }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class AsyncTask<T>(Task<T> task) : IAsyncOperation<T>, IAsyncAction
    {
        public readonly Task<T> Task = task;
    }

    internal static class AsyncTask
    {
        public static IAsyncOperation<T> From<T>(T result) => new AsyncTask<T>(System.Threading.Tasks.Task.FromResult(result));
        public static IAsyncAction Done => new AsyncTask<bool>(System.Threading.Tasks.Task.FromResult(true));
    }
}

namespace System
{
    using System.Runtime.CompilerServices;
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only accepts this file's AsyncTask; any other IAsyncOperation throws
        /// InvalidCastException, unlike the real extension, which wraps any implementation.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((AsyncTask<TResult>)source).Task;
        public static Task AsTask(this IAsyncAction source) => ((AsyncTask<bool>)source).Task;
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
    }
}
