/*
 * Runs an ObexServer against a fresh temporary folder and pushes files to it over loopback,
 * checking the response codes, the files written and the records raised. The constructor wires a
 * save folder, a filter that refuses .exe names and two event handlers, then starts the server;
 * Dispose stops it before the folder is removed.
 */
using System.Collections.Concurrent;

namespace BluetoothReceiver.Tests;

public class ObexServerTests : ReceiverTest
{
    private readonly ObexServer _server = new();
    private readonly ConcurrentQueue<ReceiveRecord> _records = new();
    /// <summary>
    /// Totals reported by Progress.
    /// </summary>
    private readonly ConcurrentQueue<long> _totals = new();

    public ObexServerTests()
    {
        _server.GetSaveDirectory = () => Dir;
        _server.FileFilter = name => !name.EndsWith(".exe");
        // Concurrent queues because these events can be raised off the test thread.
        _server.Completed += (_, record) => _records.Enqueue(record);
        _server.Progress += (_, _, _, total) => _totals.Enqueue(total);
        // Each test gets its own server, started before any push.
        _server.StartAsync().Wait();
    }

    public override void Dispose()
    {
        _server.Stop();
        base.Dispose();
    }

    [Fact]
    public void PushedFilesLandUnderTheirNameAndASecondOneIsNumbered()
    {
        Assert.Equal(0xA0, Push("photo.jpg", null, [1, 2, 3]));
        // Same name again, so it should be saved as "photo (1).jpg".
        Assert.Equal(0xA0, Push("photo.jpg", null, [4, 5]));
        WaitFor(() => _records.Count == 2);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Dir, "photo.jpg")));
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(Dir, "photo (1).jpg")));
        Assert.All(_records, record => Assert.Equal(ReceiveStatus.Saved, record.Status));
        Assert.Contains(3L, _totals); // the Length header gives the total
    }

    [Fact]
    public void NamelessFileTakesItsExtensionFromItsType()
    {
        // No name, only a MIME type, from which the extension is taken.
        Push(null, "image/png", [1]);
        WaitFor(() => _records.Count == 1);
        Assert.EndsWith(".png", Assert.Single(Directory.GetFiles(Dir)));
    }

    [Fact]
    public void RefusedFileGetsUnsupportedMediaAndNoFile()
    {
        Assert.Equal(0xCF, Push("setup.exe", null, [1]));
        Assert.Equal("reason.format", Assert.Single(_records).Reason);
        Assert.Empty(Directory.GetFiles(Dir));
    }

    [Theory]
    [InlineData("drop", "reason.interrupted")]
    [InlineData("abort", "reason.cancelled")]
    public void UnfinishedFileLeavesNoPartialFile(string end, string reason)
    {
        // "drop" closes the connection mid-file and "abort" sends an OBEX abort; either way no
        // file should remain.
        Push("scan.pdf", null, [1, 2], end);
        WaitFor(() => _records.Count == 1);
        Assert.Equal(reason, _records.Single().Reason);
        Assert.Empty(Directory.GetFiles(Dir));
    }
}
