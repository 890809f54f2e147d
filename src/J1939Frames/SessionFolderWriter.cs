/*
 * Writes a session folder in a fixed order. The constructor makes a new folder, writes the empty
 * marker file, and opens the frame log and events.csv with their header lines. Frame, Event and
 * Code then append one line each as the run goes on. Report writes the JSON report from a
 * Measurement. Dispose closes both writers.
 */
using System.Globalization;
using System.Text.Json;
using T = Resources.StringTable;

namespace J1939Frames;

/// <summary>
/// Writes a run's session folder: the frame log, the marker file, <c>events.csv</c>, and at the
/// end the report that <see cref="App.Caching.ReplayFolder"/> reads.
/// </summary>
internal sealed class SessionFolderWriter : IDisposable
{
    readonly StreamWriter _frames, _events;

    internal string Folder { get; }
    internal string ReportPath => Path.Combine(Folder, T.ZH());

    internal SessionFolderWriter(string root)
    {
        // The folder is named by local time to the second; if that folder exists, the name gets
        // -2, then -3, and so on until a free one is found.
        string name = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), folder = Path.Combine(root, name);
        for (int i = 2; Directory.Exists(folder); i++) folder = Path.Combine(root, name + "-" + i);
        Folder = folder;
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, T.DataMarkerFile()), "");
        _frames = new StreamWriter(Path.Combine(folder, T.GetString87()));
        // This header equals the one FrameLogReader checks, so its HopLe is true when the log is
        // read back.
        _frames.WriteLine(LogHub.FrameLogReader.Header);
        _events = new StreamWriter(Path.Combine(folder, "events.csv"));
        _events.WriteLine("time_ms,kind,source,name,detail");
    }

    /// <summary>
    /// Writes the same four comma-split columns that TryParseLine expects, with the time to at most
    /// three decimals; the fields are not quoted.
    /// </summary>
    internal void Frame(Frame f) =>
        _frames.WriteLine(string.Join(',', f.ThoiDiemMs.ToString("0.###", CultureInfo.InvariantCulture), f.Kenh, f.Id, f.DuLieuHex));

    /// <summary>One event; the time is in seconds, as <c>events.csv</c> keeps it.</summary>
    internal void Event(double ms, string kind, int sa, string name, string detail) =>
        _events.WriteLine(string.Join(',', (ms / 1000).ToString("0.000", CultureInfo.InvariantCulture), kind, sa.ToString("X2"), Quote(name), Quote(detail)));

    /// <summary>A field with a comma or a quote is quoted, its quotes doubled.</summary>
    static string Quote(string field) => field.IndexOfAny([',', '"', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";

    /// <summary>An active code came or went.</summary>
    internal void Code(double ms, bool came, FaultRecord f) =>
        Event(ms, came ? "Lỗi" : "Mã lỗi hết", f.Sa, "SPN " + f.Spn + " FMI " + f.Fmi, "nguồn SA " + f.Sa.ToString("X2") + " mã " + f.Spn + "/" + f.Fmi);

    /// <summary>Writes the report of the finished run.</summary>
    internal void Report(Measurement m)
    {
        // Only readings with a value count; they are grouped by source address in ascending order,
        // and a null DuLieuKenh gives an empty array.
        var ecus = m.DuLieuKenh?.Readings.Where(r => r.Value.HasValue).GroupBy(r => r.Nguon.Address).OrderBy(g => g.Key).Select(g =>
            new Dictionary<string, object> { [T.asx()] = g.Select(r => new Dictionary<string, object>
            {
                [T.aah()] = r.SignalName, [T.asY()] = g.Key.ToString("X2"), [T.dJ()] = true, [T.asy()] = r.Value!.Value,
                [T.asX()] = r.SignalNumber.ToString(CultureInfo.InvariantCulture), [T.yJ()] = r.SignalName,
            }).ToArray() }).ToArray() ?? [];
        var report = new Dictionary<string, object>
        {
            [T.asp()] = new Dictionary<string, string?> { [T.GetString167()] = m.Vin, [T.asM()] = m.SoMay, [T.asQ()] = m.MaEcm },
            [T.asr()] = new Dictionary<string, string> { [T.asS()] = DateTime.Now.ToString(T.amw(), CultureInfo.InvariantCulture) },
            [T.asU()] = ecus,
        };
        File.WriteAllText(ReportPath, T.asN() + JsonSerializer.Serialize(report) + T.asO());
    }

    public void Dispose()
    {
        // The finally block disposes the events writer even if disposing the frame writer throws.
        try { _frames.Dispose(); }
        finally { _events.Dispose(); }
    }
}
