using System.Globalization;
using System.Text;

namespace J1939Frames;

/// <summary>The program's log lines, the error overlay text, and the frame log reader.</summary>
internal static class LogHub
{
    const int MaxLines = 2000;
    static readonly Queue<string> _lines = new Queue<string>();

    /// <summary>Sends a PGN request to a destination address.</summary>
    internal delegate void PgnRequestSender(uint pgn, byte destination);

    /// <summary>Periodic PGN requests are sent only while this is on.</summary>
    internal static bool HoiPgnDinhKy = true;

    /// <summary>The latest error overlay text, written through <see cref="OverlaySink"/>.</summary>
    internal static string OverlayText { get; private set; } = "";

    internal static Action<string> OverlaySink = text => OverlayText = text;

    internal static void Log(string line)
    {
        lock (_lines)
        {
            _lines.Enqueue(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
            if (_lines.Count > MaxLines) _lines.Dequeue();
        }
    }

    internal static string[] Lines()
    {
        lock (_lines) return _lines.ToArray();
    }

    /// <summary>An adapter read result below zero is an RP1210 error code.</summary>
    internal static bool IsReadFault(short code) => code < 0;

    /// <summary>Splits one CSV line; a quoted field may hold commas and doubled quotes.</summary>
    internal static string[] Fields(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    /// <summary>Reads the lines of a frame log: <c>time_ms,channel,can_id,data</c>.</summary>
    internal sealed class FrameLogReader
    {
        internal const string Header = "time_ms,channel,can_id,data";

        public bool HopLe { get; }

        public FrameLogReader(string header) { HopLe = header?.Trim() == Header; }

        /// <summary>Fills a frame from one line; false for a line that is not a frame.</summary>
        public bool TryParseLine(string line, out Frame frame, out byte[] data)
        {
            frame = null!;
            data = Array.Empty<byte>();
            string[] f = line.Split(',');
            if (f.Length != 4
                || !double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double ms) || !double.IsFinite(ms) || ms < 0
                || !int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out int channel) || channel < 1 || channel > 8
                || !uint.TryParse(f[2].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint id) || id > 0x1FFFFFFF)
                return false;
            string hex = f[3].Trim();
            if (hex.Length % 2 != 0 || hex.Length > 16) return false;
            try { data = Convert.FromHexString(hex); }
            catch (FormatException) { return false; }
            int pf = (int)(id >> 16) & 0xFF, ps = (int)(id >> 8) & 0xFF;
            // PDU1 (PF below 240) carries a destination in PS; PDU2 carries a group extension.
            int pgn = (int)(id >> 8) & 0x3FF00 | (pf < 240 ? 0 : ps);
            frame = new Frame
            {
                GiaoThuc = Resources.StringTable.GetString153(),
                ThoiDiemMs = ms,
                Id = f[2].Trim().ToUpperInvariant(),
                UuTien = ((id >> 26) & 7).ToString(CultureInfo.InvariantCulture),
                ParameterGroupNumber = pgn,
                SourceAddress = (int)(id & 0xFF),
                DestinationAddress = pf < 240 ? ps : 255,
                Nguon = (id & 0xFF).ToString("X2", CultureInfo.InvariantCulture),
                Dich = (pf < 240 ? ps : 255).ToString("X2", CultureInfo.InvariantCulture),
                DuLieuHex = hex.ToUpperInvariant(),
                SoByte = data.Length,
                Kenh = channel,
                Off = 0,
                Len = data.Length,
            };
            return true;
        }
    }
}
