/*
 * Shared base for the receiver tests: each instance makes a unique temporary folder, points
 * BT_STANDIN_PORT at a fixed loopback port, and deletes the folder on Dispose. WaitFor polls a
 * condition while pumping UI messages. Push acts as the phone: it connects, sends one file with
 * OBEX requests built by Request and Header, and returns the server's response code.
 */
using System.Net.Sockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluetoothReceiver.Tests;

/// <summary>
/// A temporary folder, waiting while the UI thread runs, and a minimal OBEX Object Push client that
/// plays the phone on the stand-in's loopback RFCOMM port.
/// </summary>
public abstract class ReceiverTest : IDisposable
{
    /// <summary>
    /// One fixed port, shared by every test; parallel runs are disabled.
    /// </summary>
    protected const int Port = 19650;
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "btr-" + Guid.NewGuid().ToString("N"));

    protected ReceiverTest()
    {
        // Push always connects to this same port.
        Environment.SetEnvironmentVariable("BT_STANDIN_PORT", Port.ToString());
        Directory.CreateDirectory(Dir);
    }

    public virtual void Dispose() => Directory.Delete(Dir, true);

    protected static void WaitFor(Func<bool> done)
    {
        // Fails with "timed out" after ten seconds.
        var until = DateTime.Now.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.Now < until, "timed out");
            // Lets window events and UI callbacks run while the test thread waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Pushes one file and returns the server's response code; "drop" closes mid-file, "abort" aborts it.</summary>
    protected static byte Push(string? name, string? type, byte[] data, string end = "final")
    {
        using var tcp = new TcpClient("127.0.0.1", Port);
        var stream = tcp.GetStream();
        // OBEX connect: version 1.0, no flags, largest packet 0xFFFF.
        Request(stream, 0x80, [0x10, 0x00, 0xFF, 0xFF]);
        var headers = new List<byte>();
        if (name != null) headers.AddRange(Header(0x01, Encoding.BigEndianUnicode.GetBytes(name + "\0")));
        if (type != null) headers.AddRange(Header(0x42, Encoding.ASCII.GetBytes(type + "\0")));
        // Length header; only the low two bytes are filled, so three bytes of data give C3 00 00
        // 00 03.
        headers.AddRange([0xC3, 0, 0, (byte)(data.Length >> 8), (byte)data.Length]);
        if (end != "final")
        {
            Request(stream, 0x02, [.. headers, .. Header(0x48, data)]);
            // "drop" returns 0 and the using disposal closes the socket mid-file; "abort" returns
            // the reply to the abort request.
            return end == "abort" ? Request(stream, 0xFF, []) : (byte)0;
        }
        // The final put carries the data in an end-of-body header; a disconnect follows.
        var code = Request(stream, 0x82, [.. headers, .. Header(0x49, data)]);
        Request(stream, 0x81, []);
        return code;
    }

    /// <summary>
    /// The two-byte length counts the three-byte prefix, so four value bytes give [id, 0, 7, ...].
    /// </summary>
    private static byte[] Header(byte id, byte[] value) => [id, (byte)((value.Length + 3) >> 8), (byte)(value.Length + 3), .. value];

    private static byte Request(Stream stream, byte opcode, byte[] payload)
    {
        int length = payload.Length + 3;
        stream.Write([opcode, (byte)(length >> 8), (byte)length, .. payload], 0, length);
        var response = Read(stream, 3);
        // Reads and discards the rest of the response, whose length also counts the three-byte
        // prefix.
        Read(stream, (response[1] << 8 | response[2]) - 3);
        return response[0];
    }

    private static byte[] Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        // Loops because a single Read may return fewer bytes than asked for.
        for (int read = 0; read < count;) read += stream.Read(buffer, read, count - read);
        return buffer;
    }
}
