/*
 * Receives files pushed over Bluetooth RFCOMM by acting as the server side of OBEX Object Push.
 * StartAsync binds a listener and advertises the service with its SDP attributes. Each accepted
 * socket runs HandleClient on a pool task, which reads whole packets with ReadPacket, answers each
 * opcode, and passes PUT packets to a per-connection PutSession through HandlePut. HandlePut picks
 * the file name once, asks FileFilter, streams body data to a temporary .part file, and on the
 * final packet moves that file to a free name. Callers learn results only through the events, with
 * at most one Completed record per accepted transfer; Stop sets _stopping and disposes the
 * listener and every tracked socket.
 */
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace BluetoothReceiver;

/// <summary>
/// 接收结果记录。
/// </summary>
public record ReceiveRecord(
    DateTime Time,
    string Device,
    string FileName,
    long Size,
    ReceiveStatus Status,
    string? Reason,
    string? Detail,
    string? SavedPath)
{
    /// <summary>
    /// Empty when Reason is null; otherwise Reason is a localization key such as
    /// "reason.cancelled", and Detail is passed along to Localizer.Format with it. Only the
    /// failed-move path fills Detail, with the exception message.
    /// </summary>
    public string ReasonText => Reason is null ? "" : Localizer.Format(Reason, Detail);
}

/// <summary>
/// Saved comes only from a completed move, and Rejected only from FileFilter refusing a name.
/// Failed comes from file creation, move, abort or connection-loss errors.
/// </summary>
public enum ReceiveStatus { Saved, Rejected, Failed }

/// <summary>
/// OBEX 对象推送 (OPP) 服务。通过 WinRT StreamSocketListener 监听蓝牙 RFCOMM，手动解析 OBEX 协议。
/// </summary>
public sealed class ObexServer : IDisposable
{
    // 与接收方向相关的 OBEX 操作码（不区分 final 位）
    private const byte OpConnect = 0x80, OpDisconnect = 0x81, OpPut = 0x02, OpPutFinal = 0x82;
    private const byte OpGet = 0x03, OpGetFinal = 0x83, OpSetPath = 0x85, OpAbort = 0xFF;

    // 响应码（含 final 位）
    private const byte RspContinue = 0x90, RspOk = 0xA0, RspForbidden = 0xC3;
    private const byte RspUnsupportedMedia = 0xCF, RspInternalError = 0xD0, RspNotImplemented = 0xD1;

    // OBEX 标头标识（高 2 位决定数据长度布局）
    private const byte HiName = 0x01, HiType = 0x42, HiLength = 0xC3, HiBody = 0x48, HiEndOfBody = 0x49;

    /// <summary>
    /// Advertised in the CONNECT reply as the largest packet this side accepts; it is also the
    /// ceiling of the 16-bit length field that ReadPacket reads.
    /// </summary>
    private const ushort MaxPacket = 0xFFFF;

    // OPP 服务端 SDP 属性
    private const uint SdpServiceNameAttributeId = 0x0100;
    private const uint SdpSupportedFormatsAttributeId = 0x0303;

    /// <summary>
    /// Events are raised synchronously on the thread doing the work. Start and stop logs come on
    /// the caller of StartAsync or Stop, and everything tied to a connection comes on that
    /// connection's pool task.
    /// </summary>
    public event Action<string>? Log;
    public event Action<int, string>? DeviceConnected;
    public event Action<int>? DeviceDisconnected;
    public event Action<int, ReceiveRecord>? Completed;
    /// <summary>
    /// The total is -1 when no Length header has arrived.
    /// </summary>
    public event Action<int, string, long, long>? Progress; // connId, fileName, received, total

    /// <summary>
    /// Both delegates are called once per transfer from connection threads: GetSaveDirectory when
    /// the part file is created, and FileFilter with the cleaned name. A false result refuses the
    /// transfer with UnsupportedMedia.
    /// </summary>
    public Func<string> GetSaveDirectory { get; set; } = () => Environment.CurrentDirectory;
    public Func<string, bool> FileFilter { get; set; } = _ => true;

    private RfcommServiceProvider? _provider;
    private StreamSocketListener? _socketListener;
    /// <summary>
    /// Sockets still being served; the listener callback, handler tasks and Stop all use this list,
    /// so every access locks it.
    /// </summary>
    private readonly List<StreamSocket> _sockets = [];
    /// <summary>
    /// Written by Stop and read without a lock by handler loops and new connections, hence
    /// volatile.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Incremented atomically so concurrent connections get distinct ids starting at 1.
    /// </summary>
    private int _nextConnId;

    public bool IsRunning => _provider is not null;

    public async Task StartAsync()
    {
        // A second call while running does nothing.
        if (_provider is not null) return;
        _stopping = false;

        var provider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.ObexObjectPush);

        var listener = new StreamSocketListener();
        listener.ConnectionReceived += OnConnectionReceived;

        // If binding, SDP writing or advertising throws, the listener is disposed and the
        // exception propagates before _provider is set, so IsRunning stays false.
        try
        {
            await listener.BindServiceNameAsync(
                provider.ServiceId.AsString(),
                SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);

            // The attributes are added before StartAdvertising, so the advertised record already
            // carries them.
            WriteSdpAttributes(provider);

            // 必须至少有服务在监听 ConnectionReceived 事件之后再开始广播，
            // 否则通告了服务但没有消费者，手机一连即被拒绝。
            provider.StartAdvertising(listener, radioDiscoverable: true);
        }
        catch
        {
            listener.Dispose();
            throw;
        }

        _provider = provider;
        _socketListener = listener;
        Log?.Invoke(Localizer.Translate("log.started"));
    }

    public void Stop()
    {
        // Set first so that connections arriving during shutdown are disposed at once and handlers
        // skip error logging.
        _stopping = true;
        try { _provider?.StopAdvertising(); } catch { }
        try { _socketListener?.Dispose(); } catch { }
        lock (_sockets)
        {
            // Any exception that disposing a socket raises inside its handler is not logged,
            // because _stopping is already set.
            foreach (var s in _sockets) { try { s.Dispose(); } catch { } }
            _sockets.Clear();
        }
        // Logs only when something was actually running, so repeated Stop or Dispose calls stay
        // silent.
        bool wasRunning = _provider is not null;
        _provider = null;
        _socketListener = null;
        if (wasRunning) Log?.Invoke(Localizer.Translate("log.stopped"));
    }

    public void Dispose() => Stop();

    private static void WriteSdpAttributes(RfcommServiceProvider provider)
    {
        // 0x0100: 服务名为 "OBEX Object Push"（UTF-8）
        var nameWriter = new DataWriter();
        nameWriter.WriteByte(0x25); // 文本串（8 位长度）
        // The length byte counts characters, which equals the UTF-8 byte count here because the
        // name is ASCII.
        nameWriter.WriteByte((byte)"OBEX Object Push".Length);
        nameWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
        nameWriter.WriteString("OBEX Object Push");
        provider.SdpRawAttributes.Add(SdpServiceNameAttributeId, nameWriter.DetachBuffer());

        // 0x0303: 支持的数据格式 = "Other/unknown"（0x35 0x02 0x08 0xFF）
        var formatsWriter = new DataWriter();
        formatsWriter.WriteByte(0x35);
        formatsWriter.WriteByte(0x02);
        formatsWriter.WriteByte(0x08);
        formatsWriter.WriteByte(0xFF);
        provider.SdpRawAttributes.Add(SdpSupportedFormatsAttributeId, formatsWriter.DetachBuffer());
    }

    /// <summary>
    /// Flushes after every write so each response leaves immediately.
    /// </summary>
    private static void Send(Stream output, byte[] data)
    {
        output.Write(data, 0, data.Length);
        output.Flush();
    }

    /// <summary>
    /// A bare response is three bytes: the code and a big-endian total length of 3, with no
    /// headers.
    /// </summary>
    private static void SendResponse(Stream output, byte code)
        => Send(output, [code, 0x00, 0x03]);

    /// <summary>
    /// Consulted only when the sent name has no extension; keys match case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> MimeToExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = ".jpg",
        ["image/png"] = ".png",
        ["image/bmp"] = ".bmp",
        ["image/gif"] = ".gif",
        ["image/webp"] = ".webp",
        ["image/heic"] = ".heic",
        ["image/heif"] = ".heif",
        ["image/tiff"] = ".tif",
        ["application/pdf"] = ".pdf",
    };

    /// <summary>
    /// Per-connection state of one PUT operation. It is created on the first PUT packet and dropped
    /// after the final packet, an ABORT, or disconnect.
    /// </summary>
    private sealed class PutSession
    {
        public string? Name;
        public string? Type;
        /// <summary>
        /// -1 until a Length header arrives; it is passed as the total to Progress and Completed.
        /// </summary>
        public long Length = -1;
        public long Received;
        /// <summary>
        /// Decided is set once a file name has been chosen. Rejected then marks a transfer that was
        /// refused or failed, which stops further writes and suppresses the cancelled and
        /// interrupted records.
        /// </summary>
        public bool Decided;
        public bool Rejected;
        public string? TempPath;
        public FileStream? Stream;
    }

    /// <summary>
    /// Static, so even separate server instances take turns choosing a free name and moving into
    /// it.
    /// </summary>
    private static readonly object MoveLock = new();

    private void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        var socket = args.Socket;
        // Connections arriving after Stop are closed without being tracked.
        if (_stopping) { socket.Dispose(); return; }
        lock (_sockets) { _sockets.Add(socket); }
        int id = Interlocked.Increment(ref _nextConnId);
        _ = Task.Run(async () =>
        {
            var device = await GetDeviceNameAsync(socket);
            try { HandleClient(socket, id, device); }
            finally
            {
                lock (_sockets) { _sockets.Remove(socket); }
                try { socket.Dispose(); } catch { }
                DeviceDisconnected?.Invoke(id);
            }
        });
    }

    private static async Task<string> GetDeviceNameAsync(StreamSocket socket)
    {
        // Falls back to the host's display name, then to a localized placeholder, when the device
        // lookup throws or yields a blank name.
        var host = socket.Information.RemoteHostName;
        try
        {
            var device = await BluetoothDevice.FromHostNameAsync(host);
            if (device is not null && !string.IsNullOrWhiteSpace(device.Name))
                return device.Name;
        }
        catch { }
        return host?.DisplayName ?? Localizer.Translate("unknown.device");
    }

    private void HandleClient(StreamSocket socket, int id, string device)
    {
        Log?.Invoke(Localizer.Format("log.connected", device));
        DeviceConnected?.Invoke(id, device);
        PutSession? session = null;
        try
        {
            // A buffer size of 0 gives unbuffered wrappers, so writes go straight to the socket.
            using var input = socket.InputStream.AsStreamForRead(0);
            using var output = socket.OutputStream.AsStreamForWrite(0);
            // One packet is read and answered per iteration. The loop ends on end of stream,
            // DISCONNECT, Stop, or an exception.
            while (!_stopping)
            {
                var packet = ReadPacket(input);
                if (packet == null) break;
                byte opcode = packet[0];
                switch (opcode)
                {
                    case OpConnect:
                        // The reply's length field is 7, and its last two bytes advertise
                        // MaxPacket big-endian, here 0xFF 0xFF.
                        Send(output, [RspOk, 0x00, 0x07, 0x10, 0x00, MaxPacket >> 8, MaxPacket & 0xFF]);
                        break;
                    case OpPut:
                    case OpPutFinal:
                        // A PUT operation spans packets until PUT-final, and the session persists
                        // across them.
                        session ??= new PutSession();
                        bool final = opcode == OpPutFinal;
                        var rsp = HandlePut(session, packet, final, id, device);
                        SendResponse(output, rsp);
                        // On the final packet the session is discarded whatever the response.
                        // Cleanup deletes any leftover part file; after a successful move it finds
                        // nothing to delete.
                        if (final) { Cleanup(session); session = null; }
                        break;
                    case OpAbort:
                        // ABORT deletes the partial file and reports Failed/cancelled only for a
                        // transfer that was accepted and not already refused or failed. ABORT is
                        // acknowledged even when no PUT is pending.
                        if (session != null) { Cleanup(session); if (session.Decided && !session.Rejected) Completed?.Invoke(id, new ReceiveRecord(DateTime.Now, device, session.Name ?? "", session.Received, ReceiveStatus.Failed, "reason.cancelled", null, null)); session = null; }
                        SendResponse(output, RspOk);
                        break;
                    case OpDisconnect:
                        SendResponse(output, RspOk);
                        return;
                    case OpSetPath:
                        // SETPATH is acknowledged but ignored; files always land in
                        // GetSaveDirectory.
                        SendResponse(output, RspOk);
                        break;
                    case OpGet:
                    case OpGetFinal:
                        // This server only receives, so GET is refused.
                        SendResponse(output, RspForbidden);
                        break;
                    default:
                        SendResponse(output, RspNotImplemented);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // I/O and disposal errors are treated as ordinary disconnects and not logged, and once
            // Stop has begun no error is logged at all.
            if (!_stopping && ex is not IOException and not ObjectDisposedException)
                Log?.Invoke(Localizer.Format("log.error", device, ex.Message));
        }
        finally
        {
            // A session still open here was accepted but never finished, so its part file is
            // removed and it is reported as interrupted. Refused or failed sessions were already
            // reported when that happened.
            if (session != null && session.Decided && !session.Rejected)
            {
                Cleanup(session);
                Completed?.Invoke(id, new ReceiveRecord(DateTime.Now, device, session.Name ?? "", session.Received, ReceiveStatus.Failed, "reason.interrupted", null, null));
            }
            Log?.Invoke(Localizer.Format("log.disconnected", device));
        }
    }

    /// <summary>
    /// Returns the response for one PUT packet: Continue while more packets are expected, Ok after
    /// the final one is saved, or an error code.
    /// </summary>
    private byte HandlePut(PutSession s, byte[] packet, bool final, int id, string device)
    {
        var bodies = new List<ArraySegment<byte>>();
        // Headers start at offset 3, after the opcode and the two length bytes; identifiers other
        // than these five are skipped.
        foreach (var (hi, data) in ParseHeaders(packet, 3))
        {
            switch (hi)
            {
                case HiName:
                    // Name arrives as big-endian UTF-16 with a null terminator, which TrimEnd
                    // drops.
                    s.Name = Encoding.BigEndianUnicode.GetString(data.Array!, data.Offset, data.Count).TrimEnd('\0');
                    break;
                case HiType:
                    s.Type = Encoding.ASCII.GetString(data.Array!, data.Offset, data.Count).TrimEnd('\0');
                    break;
                case HiLength:
                    // Four bytes big-endian, so 00 01 00 00 gives 65536.
                    s.Length = ((long)data.Array![data.Offset]) << 24 | ((long)data.Array[data.Offset + 1]) << 16 | ((long)data.Array[data.Offset + 2]) << 8 | data.Array[data.Offset + 3];
                    break;
                case HiBody:
                case HiEndOfBody:
                    bodies.Add(data);
                    break;
            }
        }

        // Once refused, every later packet of the same PUT gets this answer without touching disk.
        if (s.Rejected) return RspUnsupportedMedia;

        // The decision waits for the first packet carrying a name, a body or the final bit, since
        // earlier packets may carry only other headers.
        if (!s.Decided && (s.Name != null || bodies.Count > 0 || final))
        {
            // A final packet with neither name nor body is acknowledged without creating a file or
            // a record.
            if (s.Name == null && bodies.Count == 0 && final) return RspOk;
            var fileName = MakeFileName(s.Name, s.Type);
            s.Name = fileName;
            s.Decided = true;
            if (!FileFilter(fileName))
            {
                s.Rejected = true;
                Log?.Invoke(Localizer.Format("log.rejected", device, fileName));
                Completed?.Invoke(id, new ReceiveRecord(DateTime.Now, device, fileName, s.Length, ReceiveStatus.Rejected, "reason.format", null, null));
                return RspUnsupportedMedia;
            }
            try
            {
                var dir = GetSaveDirectory();
                Directory.CreateDirectory(dir);
                // The part file sits in the target directory under a dot-prefixed random name, so
                // the final move stays in one directory; CreateNew fails rather than overwrite an
                // existing file.
                s.TempPath = Path.Combine(dir, $".{Guid.NewGuid():N}.part");
                s.Stream = new FileStream(s.TempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                Log?.Invoke(Localizer.Format("log.begin", fileName, device));
                Progress?.Invoke(id, fileName, 0, s.Length);
            }
            catch (Exception ex)
            {
                s.Rejected = true;
                Log?.Invoke(Localizer.Format("log.createfail", ex.Message));
                Completed?.Invoke(id, new ReceiveRecord(DateTime.Now, device, fileName, s.Length, ReceiveStatus.Failed, "reason.nowrite", null, null));
                return RspInternalError;
            }
        }

        if (s.Stream != null)
        {
            foreach (var b in bodies)
            {
                s.Stream.Write(b.Array!, b.Offset, b.Count);
                s.Received += b.Count;
            }
            // Progress fires once per packet that carried body data, with the running total.
            if (bodies.Count > 0)
                Progress?.Invoke(id, s.Name!, s.Received, s.Length);
        }

        // Non-final packets stop here, and the peer sends more.
        if (!final) return RspContinue;

        try
        {
            // The stream is flushed and closed first so the file is complete and not held open
            // when it is moved.
            s.Stream?.Flush();
            s.Stream?.Dispose();
            s.Stream = null;
            var dir = Path.GetDirectoryName(s.TempPath)!;
            string finalPath;
            // GetUniquePath and File.Move run together under MoveLock, so two connections
            // finishing with the same name cannot pick the same free path.
            lock (MoveLock)
            {
                finalPath = GetUniquePath(Path.Combine(dir, s.Name!));
                File.Move(s.TempPath!, finalPath);
            }
            s.TempPath = null;
            Log?.Invoke(Localizer.Format("log.done", finalPath));
            // The record carries the final name, which may differ from the sent one by a numbered
            // suffix.
            Completed?.Invoke(id, new ReceiveRecord(DateTime.Now, device, Path.GetFileName(finalPath), s.Received, ReceiveStatus.Saved, null, null, finalPath));
            return RspOk;
        }
        catch (Exception ex)
        {
            // A failed move deletes the part file. Setting Rejected keeps the disconnect path from
            // reporting the transfer a second time.
            Cleanup(s);
            s.Rejected = true;
            Completed?.Invoke(id, new ReceiveRecord(DateTime.Now, device, s.Name ?? "", s.Received, ReceiveStatus.Failed, "reason.error", ex.Message, null));
            return RspInternalError;
        }
    }

    /// <summary>
    /// Can run more than once: it ignores errors, nulls both fields, and deletes only a file that
    /// still exists.
    /// </summary>
    private static void Cleanup(PutSession s)
    {
        try { s.Stream?.Dispose(); } catch { }
        s.Stream = null;
        try { if (s.TempPath != null && File.Exists(s.TempPath)) File.Delete(s.TempPath); } catch { }
        s.TempPath = null;
    }

    /// <summary>
    /// Reduces a peer-supplied name to a bare file name by dropping directory parts, replacing
    /// invalid characters with underscores, and trimming spaces and leading dots. For example,
    /// "sub/.photo" with type image/jpeg becomes "photo.jpg", and an empty result becomes received_
    /// plus the local timestamp.
    /// </summary>
    private static string MakeFileName(string? name, string? type)
    {
        name = Path.GetFileName(name ?? "");
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().TrimStart('.');
        if (string.IsNullOrEmpty(name))
            name = "received_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        if (string.IsNullOrEmpty(Path.GetExtension(name)) && type != null && MimeToExt.TryGetValue(type, out var ext))
            name += ext;
        return name;
    }

    /// <summary>
    /// Returns path unchanged if it is free. Otherwise it tries "photo (1).jpg", "photo (2).jpg"
    /// and so on until a name does not exist.
    /// </summary>
    private static string GetUniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>读取一个完整的 OBEX 包（依据长度字段）。</summary>
    private static byte[]? ReadPacket(Stream stream)
    {
        // Returns null on end of stream, whether before or inside a packet. For example, bytes 82
        // 00 10 give a length of 16, so 13 more bytes are read. A length below 3 cannot hold its
        // own prefix and ends the connection through IOException.
        var header = new byte[3];
        if (!ReadExact(stream, header, 0, 3)) return null;
        int length = (header[1] << 8) | header[2];
        if (length < 3) throw new IOException("Invalid OBEX packet length");
        var packet = new byte[length];
        Buffer.BlockCopy(header, 0, packet, 0, 3);
        if (length > 3 && !ReadExact(stream, packet, 3, length - 3)) return null;
        return packet;
    }

    private static bool ReadExact(Stream s, byte[] buf, int offset, int count)
    {
        // Loops because a read may return fewer bytes than requested; a read of 0 means the peer
        // closed.
        while (count > 0)
        {
            int r = s.Read(buf, offset, count);
            if (r <= 0) return false;
            offset += r;
            count -= r;
        }
        return true;
    }

    /// <summary>按 OBEX 编码解析标头序列。</summary>
    private static IEnumerable<(byte Hi, ArraySegment<byte> Data)> ParseHeaders(byte[] p, int i)
    {
        // Walks the headers lazily from i to the end of the packet, and the two high bits of each
        // identifier pick the layout. For example, Name 0x01 has kind 0x00, so the next two bytes
        // give its total length including the 3-byte prefix, while Length 0xC3 has kind 0xC0 and
        // takes 5 bytes. A truncated header ends parsing silently, and the segments point into the
        // packet array.
        while (i < p.Length)
        {
            byte hi = p[i];
            int kind = hi & 0xC0;
            switch (kind)
            {
                case 0x00: // Unicode 字符串  /  0x40 byte 序列
                case 0x40:
                    if (i + 3 > p.Length) yield break;
                    int len = (p[i + 1] << 8) | p[i + 2];
                    if (len < 3 || i + len > p.Length) yield break;
                    yield return (hi, new ArraySegment<byte>(p, i + 3, len - 3));
                    i += len;
                    break;
                case 0x80: // 单字节
                    if (i + 2 > p.Length) yield break;
                    yield return (hi, new ArraySegment<byte>(p, i + 1, 1));
                    i += 2;
                    break;
                default:   // 0xC0 四字节
                    if (i + 5 > p.Length) yield break;
                    yield return (hi, new ArraySegment<byte>(p, i + 1, 4));
                    i += 5;
                    break;
            }
        }
    }
}
