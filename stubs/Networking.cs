// Stand-in for WinRT's Windows.Networking.Sockets and Windows.Storage.Streams, which Mono lacks:
// a Bluetooth RFCOMM service is served on 127.0.0.1 at the TCP port BT_STANDIN_PORT (9650 by
// default), so a real OBEX client such as obexftp can play the phone.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName(string hostName)
    {
        public string DisplayName { get; } = hostName;
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { BluetoothEncryptionAllowNullAuthentication = 3 }

    public sealed class StreamSocketInformation(HostName remoteHostName)
    {
        public HostName RemoteHostName { get; } = remoteHostName;
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
    {
        public StreamSocket Socket { get; } = socket;
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient _client;

        internal StreamSocket(TcpClient client)
        {
            _client = client;
            Information = new StreamSocketInformation(new HostName(client.Client.RemoteEndPoint.ToString()));
            var stream = new SocketStream(client.GetStream());
            InputStream = stream;
            OutputStream = stream;
        }

        public StreamSocketInformation Information { get; }

        public IInputStream InputStream { get; }

        public IOutputStream OutputStream { get; }

        public void Dispose() => _client.Close();
    }

    public sealed class StreamSocketListener : IDisposable
    {
        private TcpListener? _listener;

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs>? ConnectionReceived;

        /// <summary>
        /// Ignores both arguments and serves plain TCP; the WinRT method binds the named RFCOMM
        /// service with the given protection level.
        /// </summary>
        public IAsyncAction BindServiceNameAsync(string localServiceName, SocketProtectionLevel protectionLevel)
        {
            var port = int.Parse(Environment.GetEnvironmentVariable("BT_STANDIN_PORT") ?? "9650");
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync(_listener);
            return AsyncTask.Done;
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    ConnectionReceived?.Invoke(this, new StreamSocketListenerConnectionReceivedEventArgs(new StreamSocket(client)));
                }
            }
            catch { } // the listener was stopped
        }

        public void Dispose() => _listener?.Stop();
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding { Utf8, Utf16LE, Utf16BE }

    /// <summary>
    /// The WinRT IBuffer also has Capacity and a settable Length.
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>
    /// Unlike WinRT's IInputStream and IOutputStream, these have no ReadAsync, WriteAsync or
    /// FlushAsync; data is reachable only through the AsStreamFor extensions below.
    /// </summary>
    public interface IInputStream : IDisposable { }

    public interface IOutputStream : IDisposable { }

    internal sealed class SocketStream(Stream stream) : IInputStream, IOutputStream
    {
        public readonly Stream Stream = stream;

        public void Dispose() => Stream.Dispose();
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public uint Length => (uint)bytes.Length;
    }

    public sealed class DataWriter
    {
        private readonly MemoryStream _data = new();

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public void WriteByte(byte value) => _data.WriteByte(value);

        public uint WriteString(string value)
        {
            var encoding = UnicodeEncoding switch
            {
                UnicodeEncoding.Utf8 => Encoding.UTF8,
                UnicodeEncoding.Utf16LE => Encoding.Unicode,
                _ => Encoding.BigEndianUnicode,
            };
            var bytes = encoding.GetBytes(value);
            _data.Write(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_data.ToArray());
            _data.SetLength(0);
            return buffer;
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream, int bufferSize) => Wrap(((SocketStream)windowsRuntimeStream).Stream, bufferSize);

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream, int bufferSize) => Wrap(((SocketStream)windowsRuntimeStream).Stream, bufferSize);

        private static Stream Wrap(Stream stream, int bufferSize) => bufferSize > 0 ? new BufferedStream(stream, bufferSize) : stream;
    }
}
