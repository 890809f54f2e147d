using System.Runtime.InteropServices;
using System.Text;
using J1939Frames;

namespace Alerts;

/// <summary>The vehicle adapter's vendor library: its name and path (setting <c>vendor</c>).</summary>
internal sealed class VendorRecord
{
    public string Name = "";
    public string LibraryPath = "";

    /// <summary>The library that the <c>vendor</c> setting names, or null.</summary>
    internal static VendorRecord? FromSettings() =>
        Settings.SettingsStore.Get("vendor", "") is { Length: > 0 } path
            ? new VendorRecord { Name = Path.GetFileNameWithoutExtension(path), LibraryPath = Path.GetFullPath(path) } : null;
}

/// <summary>Calls into the vendor library (RP1210): connect, read, send, disconnect.</summary>
internal sealed class ApiClient : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate short ConnectFn(nint hwnd, short device, [MarshalAs(UnmanagedType.LPStr)] string protocol, int tx, int rx, short packetizing);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate short ReadFn(short client, byte[] buffer, short size, short block);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate short SendFn(short client, byte[] message, short size, short notify, short block);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate short DisconnectFn(short client);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate short ErrorFn(short code, byte[] text);

    readonly nint _lib;
    readonly ConnectFn _connect;
    readonly ReadFn _read;
    readonly SendFn _send;
    readonly DisconnectFn _disconnect;
    readonly ErrorFn _error;

    internal ApiClient(VendorRecord vendor)
    {
        _lib = NativeLibrary.Load(vendor.LibraryPath);
        T Get<T>(string name) => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));
        _connect = Get<ConnectFn>("RP1210_ClientConnect");
        _read = Get<ReadFn>("RP1210_ReadMessage");
        _send = Get<SendFn>("RP1210_SendMessage");
        _disconnect = Get<DisconnectFn>("RP1210_ClientDisconnect");
        _error = Get<ErrorFn>("RP1210_GetErrorMsg");
    }

    /// <summary>A client id from 0 to 127, or an error code above it. The program reassembles multi-packet messages itself.</summary>
    internal short Connect(short device, string protocol) => _connect(0, device, protocol, 8192, 8192, 1);

    /// <summary>The length of the message read, 0 when none waits, or a negative error code.</summary>
    internal short Read(short client, byte[] buffer) => _read(client, buffer, (short)buffer.Length, 0);

    internal short Send(short client, byte[] message) => _send(client, message, (short)message.Length, 0, 0);

    internal short Disconnect(short client) => _disconnect(client);

    internal string ErrorText(short code)
    {
        var text = new byte[81];
        _error(code, text);
        return Encoding.ASCII.GetString(text).Split('\0')[0] + " (" + code + ")";
    }

    public void Dispose() => NativeLibrary.Free(_lib);

    /// <summary>
    /// A J1939 message as the library gives it: timestamp (4 bytes, big-endian), PGN (3 bytes,
    /// little-endian), priority, source, destination, then the data.
    /// </summary>
    internal static bool Parse(byte[] m, int n, int channel, out uint timestamp, out Frame frame, out byte[] data)
    {
        timestamp = 0;
        frame = null!;
        data = Array.Empty<byte>();
        if (n < 10 || n > m.Length) return false;
        timestamp = (uint)(m[0] << 24 | m[1] << 16 | m[2] << 8 | m[3]);
        int pgn = m[4] | m[5] << 8 | m[6] << 16, prio = m[7] & 7, sa = m[8], da = m[9];
        data = m[10..n];
        int ps = (pgn >> 8 & 0xFF) < 240 ? da : pgn & 0xFF;
        uint id = (uint)(prio << 26 | (pgn & 0x3FF00) << 8 | ps << 8 | sa);
        frame = new Frame
        {
            GiaoThuc = Resources.StringTable.GetString153(), Id = id.ToString("X8"), UuTien = prio.ToString(), ParameterGroupNumber = pgn,
            SourceAddress = sa, DestinationAddress = (pgn >> 8 & 0xFF) < 240 ? da : 255, Nguon = sa.ToString("X2"), Dich = da.ToString("X2"),
            DuLieuHex = Convert.ToHexString(data), SoByte = data.Length, Kenh = channel, Len = data.Length,
        };
        return true;
    }

    /// <summary>A J1939 message to send: PGN (3 bytes, little-endian), priority, source, destination, data.</summary>
    internal static byte[] Message(uint pgn, byte priority, byte source, byte destination, params byte[] data) =>
        [(byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16), priority, source, destination, .. data];
}
