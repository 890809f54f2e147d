/*
 * Builds a summary of one recorded session folder from up to three files: an embedded JSON report,
 * a key/value info file and a frame log. It also finds such folders under a set of roots, filters
 * them and compares two sessions of the same vehicle. Open fills a new instance in a fixed order:
 * kind, then report, then folder-name date, then the info file, then frame status. Each step only
 * fills what earlier steps left unset, except that a date parsed from the folder name replaces the
 * report's date. Read failures are swallowed, so a folder with unreadable files still opens with
 * whatever fields were read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alerts;
using J1939Frames;
using Resources;

namespace App.Caching;

/// <summary>
/// One session folder; instances are only created through Open, and all values are fixed once Open
/// returns.
/// </summary>
internal sealed class ReplayFolder {
    private const string DataStart = "const DL = /*DULIEU*/";
    private const string DataEnd = "/*HETDULIEU*/;";

    /// <summary>
    /// Reports larger than 16 MiB (16,777,216 bytes) are skipped whole rather than read into
    /// memory.
    /// </summary>
    private const int MaxReport = 16 * 1024 * 1024;

    /// <summary>
    /// VIN and ESN taken only from the report, never from the info file; vehicle and work-order
    /// comparisons rely on these, not on Vin and Esn.
    /// </summary>
    private string _reportVin;
    private string _reportEsn;

    internal string Folder { get; }
    internal string Name => Path.GetFileName(Folder);
    internal string Report { get; private set; }

    internal string Vin { get; private set; }
    internal string Esn { get; private set; }
    internal string Unit { get; private set; }

    internal DateTime Date { get; private set; }
    internal ReplayKind Kind { get; private set; }

    internal FrameStatus Frames { get; private set; }
    /// <summary>
    /// Only logs with at least one frame line that parses count as replayable; Missing, Empty and
    /// Unreadable do not.
    /// </summary>
    internal bool CanReplay => Frames == FrameStatus.Available || Frames == FrameStatus.Partial;

    internal string WorkOrderStatus { get; private set; }
    internal string WorkOrderSource { get; private set; }
    internal string WorkOrderReason { get; private set; }

    /// <summary>
    /// Maps (source, id) to the raw text value from the report's work order; only filled when the
    /// work order has the required status and the report gives both VIN and ESN.
    /// </summary>
    private readonly Dictionary<(string, string), string> _image = new();
    /// <summary>
    /// Maps (name, id, two-digit hex code) to a display name and a finite numeric reading.
    /// </summary>
    private readonly Dictionary<(string, string, string), (string Name, double Val)> _readings = new();

    private ReplayFolder(string c) {
        Folder = c;
    }

    /// <summary>
    /// Returns null when none of the recognised files exist; the fourth file only counts when the
    /// folder name matches the session pattern. Cancellation is checked once, on entry, and again
    /// inside the frame scan.
    /// </summary>
    internal static ReplayFolder Open(string c, string d, CancellationToken e) {
        e.ThrowIfCancellationRequested();
        ReplayFolder f = new(Path.TrimEndingDirectorySeparator(Path.GetFullPath(c)));
        Match g = TenPhien.Match(f.Name);
        string h = Path.Combine(f.Folder, StringTable.ZH());
        string i = Path.Combine(f.Folder, StringTable.GetString87());
        string j = Path.Combine(f.Folder, StringTable.NT());
        string k = Path.Combine(f.Folder, StringTable.GetString119());
        if (!File.Exists(h) && !File.Exists(i) && !File.Exists(j) && (!g.Success || !File.Exists(k))) {
            return null;
        }
        // Kind is chosen in priority order: the sample folder, then a name suffix, then a
        // session-pattern name, else Other. It must be set before ReadReport, which may upgrade it
        // to Replay but never overrides Sample.
        f.Kind = !string.IsNullOrWhiteSpace(d) && string.Equals(f.Folder, Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)), StringComparison.OrdinalIgnoreCase) ? ReplayKind.Sample : f.Name.EndsWith(StringTable.GetString264(), StringComparison.OrdinalIgnoreCase) ? ReplayKind.Replay : g.Success ? ReplayKind.Recorded : ReplayKind.Other;
        if (File.Exists(h)) {
            f.Report = h;
            f.ReadReport(h);
        }
        // A date parsed from the folder name wins over the report's date; when neither parses,
        // Date stays default and falls back to the folder's last write time.
        if (g.Success && DateTime.TryParseExact(g.Groups[1].Value, StringTable.GetString116(), CultureInfo.InvariantCulture, DateStyle, out DateTime l)) {
            f.Date = l;
        }
        if (f.Date == default) {
            f.Date = Directory.GetLastWriteTime(f.Folder);
        }
        // Runs after the report so that values from the report take precedence.
        if (File.Exists(j)) {
            f.ReadInfoFile(j);
        }
        f.Frames = ReadFrameStatus(i, e);
        return f;
    }

    /// <summary>
    /// In the first root every subdirectory is a candidate; in the other roots only names matching
    /// the session pattern are. Reparse points are left out, and duplicate paths are merged without
    /// regard to case. The sample folder c is always added, even when it sits outside every root.
    /// </summary>
    internal static List<ReplayFolder> ScanFolders(string c, CancellationToken d, params string[] roots) {
        HashSet<string> e = new(StringComparer.OrdinalIgnoreCase);
        List<ReplayFolder> f = [];
        c = string.IsNullOrWhiteSpace(c) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(c));
        foreach (string h in roots.Where(x => !string.IsNullOrWhiteSpace(x))) {
            d.ThrowIfCancellationRequested();
            if (!Directory.Exists(h)) {
                continue;
            }
            try {
                foreach (string j in Directory.EnumerateDirectories(h)) {
                    d.ThrowIfCancellationRequested();
                    if ((string.Equals(h, roots[0], StringComparison.OrdinalIgnoreCase) || TenPhien.IsMatch(Path.GetFileName(j))) && (File.GetAttributes(j) & FileAttributes.ReparsePoint) == 0) {
                        e.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(j)));
                    }
                }
            } catch (IOException) {
                // An I/O error abandons the rest of this root, but directories already collected
                // from it are kept.
                continue;
            } catch (UnauthorizedAccessException) {
            }
        }
        if (c != null) {
            e.Add(c);
        }
        foreach (string l in e) {
            d.ThrowIfCancellationRequested();
            try {
                // Folders that return null or throw I/O or access errors are left out of the
                // result.
                ReplayFolder m = Open(l, c, d);
                if (m != null) {
                    f.Add(m);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        // Sorts by the enum order of ReplayKind, so recorded sessions come first and the sample
        // comes last; within a kind the newest comes first, then by name.
        return [.. f.OrderBy(x => x.Kind).ThenByDescending(x => x.Date).ThenBy(x => x.Name)];
    }

    /// <summary>
    /// A blank filter matches everything; otherwise the trimmed text must occur, ignoring case, in
    /// Vin or Unit. Both date bounds compare calendar dates only and are inclusive, so a session at
    /// 23:59 on the end day still matches.
    /// </summary>
    internal bool Matches(string c, DateTimeOffset? d, DateTimeOffset? e) {
        string f = (c ?? StringTable.GetString9()).Trim();
        return (f.Length == 0 || (Vin?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false) || (Unit?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false)) && (!d.HasValue || Date.Date >= d.Value.Date) && (!e.HasValue || Date.Date <= e.Value.Date);
    }

    /// <summary>
    /// The first line is a header that configures the parser. Up to 128 lines after it are checked,
    /// and for longer files the last 8192 bytes as well. i records that some line parsed and j that
    /// some line failed.
    /// </summary>
    private static FrameStatus ReadFrameStatus(string c, CancellationToken d) {
        if (!File.Exists(c)) {
            return FrameStatus.Missing;
        }
        string g;
        LogHub.FrameLogReader h;
        bool i;
        bool j;
        try {
            using FileStream e = File.Open(c, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader f = new(e, Encoding.UTF8, true, 4096, true);
            g = f.ReadLine();
            if (string.IsNullOrWhiteSpace(g)) {
                return FrameStatus.Empty;
            }
            h = new LogHub.FrameLogReader(g);
            if (!h.HopLe) {
                return FrameStatus.Unreadable;
            }
            i = false;
            j = false;
            for (int k = 0; k < 128; k++) {
                string l;
                if ((l = f.ReadLine()) == null) {
                    break;
                }
                d.ThrowIfCancellationRequested();
                if (!string.IsNullOrWhiteSpace(l)) {
                    if (h.TryParseLine(l, out Frame _, out _)) {
                        i = true;
                    } else {
                        j = true;
                    }
                }
            }
            // Only when lines remain after the first 128 is the tail read, so the middle of a
            // large log is never examined.
            if (!f.EndOfStream) {
                _ = e.Seek(Math.Max(0, e.Length - 8192), SeekOrigin.Begin);
                f.DiscardBufferedData();
                // Discards the first line after the seek, which may begin mid-line. When the file
                // is shorter than 8192 bytes the seek lands at 0, so this discards the header and
                // the head lines are checked again.
                string m = f.ReadLine();
                while ((m = f.ReadLine()) != null) {
                    d.ThrowIfCancellationRequested();
                    if (!string.IsNullOrWhiteSpace(m)) {
                        if (h.TryParseLine(m, out Frame _, out _)) {
                            i = true;
                        } else {
                            j = true;
                        }
                    }
                }
                if (!i) {
                    return FrameStatus.Unreadable;
                }
            }
            // For example, 100 good lines and 3 bad ones give Partial; only bad lines give
            // Unreadable; only blank lines give Empty.
            return i ? j ? FrameStatus.Partial : FrameStatus.Available : j ? FrameStatus.Unreadable : FrameStatus.Empty;
        } catch (IOException) {
            return FrameStatus.Unreadable;
        } catch (UnauthorizedAccessException) {
            return FrameStatus.Unreadable;
        }
    }

    /// <summary>
    /// Only the first 256 lines are read. The lowercased key in group 1 selects the field, group 2
    /// holds the value, and any matched key that is neither VIN nor ESN fills Unit. Each field
    /// keeps its first value and is skipped when the report already set it.
    /// </summary>
    private void ReadInfoFile(string c) {
        try {
            foreach (string d in File.ReadLines(c).Take(256)) {
                Match e = Regex.Match(d, StringTable.asl(), RegexOptions.IgnoreCase);
                if (!e.Success) {
                    continue;
                }
                string f = e.Groups[2].Value.Trim();
                string g = e.Groups[1].Value.ToLowerInvariant();
                if (g == StringTable.GetString167()) {
                    if (Vin == null) {
                        Vin = SelectionArchive.NormalizeCode(f);
                    }
                } else if (g == StringTable.asM() || g == StringTable.asm()) {
                    if (Esn == null) {
                        Esn = SelectionArchive.NormalizeNumber(f);
                    }
                } else if (Unit == null) {
                    Unit = f;
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Returns a default element (Undefined) instead of throwing, so lookups can be chained over
    /// missing or non-object nodes.
    /// </summary>
    private static JsonElement GetChild(JsonElement c, string d) {
        return c.ValueKind == JsonValueKind.Object && c.TryGetProperty(d, out JsonElement e) ? e : new JsonElement();
    }

    private static string GetText(JsonElement c, string d) {
        JsonElement e = GetChild(c, d);
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    /// <summary>
    /// Extracts a JSON object embedded in a larger text file between start and end markers, then
    /// reads vehicle, date, kind, readings and work-order data from it. Fields assigned before a
    /// parse or read error keep their values, because errors are swallowed.
    /// </summary>
    private void ReadReport(string c) {
        try {
            using FileStream d = File.Open(c, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (d.Length > MaxReport) {
                return;
            }
            using StreamReader e = new(d);
            string f = e.ReadToEnd();
            int g = f.IndexOf(StringTable.asN(), StringComparison.Ordinal);
            if (g < 0) {
                g = f.IndexOf(StringTable.asn(), StringComparison.Ordinal);
            }
            if (g < 0) {
                return;
            }
            // Skips past whichever start marker was found, checking the longer-preferred first
            // marker at that position.
            g = f.AsSpan(g).StartsWith(StringTable.asN(), StringComparison.Ordinal) ? g + StringTable.asN().Length : g + StringTable.asn().Length;
            int h = f.IndexOf(StringTable.asO(), g, StringComparison.Ordinal);
            int i = f.IndexOf(StringTable.aso(), g, StringComparison.Ordinal);
            int j = f.IndexOf(StringTable.asP(), g, StringComparison.Ordinal);
            // Chooses the earliest of the three possible end markers after the start; with none,
            // nothing is parsed.
            if (j >= 0 && (i < 0 || j < i)) {
                i = j;
            }
            if (i >= 0 && (h < 0 || i < h)) {
                h = i;
            }
            if (h < 0) {
                return;
            }
            using JsonDocument k = JsonDocument.Parse(f.AsMemory(g, h - g));
            JsonElement l = GetChild(k.RootElement, StringTable.asp());
            Vin = _reportVin = SelectionArchive.NormalizeCode(GetText(l, StringTable.GetString167()));
            Esn = _reportEsn = SelectionArchive.NormalizeNumber(GetText(l, StringTable.asM()));
            Unit = GetText(l, StringTable.asQ()) ?? GetText(l, StringTable.asq()) ?? GetText(l, StringTable.asR());
            // Date is assigned even when parsing fails, leaving it default so that Open can fall
            // back to the folder name or the folder time.
            _ = DateTime.TryParseExact(GetText(GetChild(k.RootElement, StringTable.asr()), StringTable.asS()), StringTable.amw(), CultureInfo.InvariantCulture, DateStyle, out DateTime m);
            Date = m;
            if ((GetText(GetChild(k.RootElement, StringTable.ass()), StringTable.asT())?.Contains(StringTable.ast(), StringComparison.OrdinalIgnoreCase) ?? false) && Kind != ReplayKind.Sample) {
                Kind = ReplayKind.Replay;
            }

            ReadReadings(GetChild(k.RootElement, StringTable.asU()));
            JsonElement o = GetChild(k.RootElement, StringTable.asu());
            WorkOrderStatus = GetText(o, StringTable.asV());
            WorkOrderSource = GetText(o, StringTable.aah());
            JsonElement p = GetChild(o, StringTable.asv());
            if (p.ValueKind == JsonValueKind.Array) {
                WorkOrderReason = string.Join(StringTable.GetString228(), p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()));
            }
            // Image values are only kept for a work order with the required status on an
            // identified vehicle; IsSameWorkOrder checks the same conditions.
            if (WorkOrderStatus != StringTable.xI() || _reportVin == null || _reportEsn == null) {
                return;
            }

            JsonElement q = GetChild(o, StringTable.asW());
            if (q.ValueKind != JsonValueKind.Array) {
                return;
            }

            HashSet<(string, string)> r = [];
            foreach (JsonElement v in q.EnumerateArray()) {
                string w = GetText(v, StringTable.aah());
                string x = GetText(v, StringTable.asw());
                if (string.IsNullOrWhiteSpace(w) || string.IsNullOrWhiteSpace(x)) {
                    continue;
                }

                (string, string) y = (w, GetText(v, StringTable.asX()) ?? StringTable.GetString9());
                // A key seen twice is ambiguous, so it is recorded here and removed from the map
                // after the loop, rather than keeping either value.
                if (!_image.TryAdd(y, x)) {
                    _ = r.Add(y);
                }
            }
            foreach ((string, string) aa in r) {
                _ = _image.Remove(aa);
            }
        } catch (JsonException) {
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Accepts an item only with a name, a code of exactly two hex digits (uppercased, so "0a"
    /// becomes "0A"), a flag that is JSON true and a finite number. Keys that occur more than once
    /// are dropped entirely.
    /// </summary>
    private void ReadReadings(JsonElement c) {
        if (c.ValueKind != JsonValueKind.Array) {
            return;
        }

        HashSet<(string, string, string)> d = [];
        foreach (JsonElement e in c.EnumerateArray()) {
            JsonElement f = GetChild(e, StringTable.asx());
            if (f.ValueKind != JsonValueKind.Array) {
                continue;
            }

            foreach (JsonElement g in f.EnumerateArray()) {
                string h = GetText(g, StringTable.aah());
                string i = GetText(g, StringTable.asY())?.ToUpperInvariant();
                JsonElement j = GetChild(g, StringTable.asy());
                if (string.IsNullOrWhiteSpace(h) || i?.Length != 2 || !byte.TryParse(i, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _) || GetChild(g, StringTable.dJ()).ValueKind != JsonValueKind.True || j.ValueKind != JsonValueKind.Number || !j.TryGetDouble(out double k) || !double.IsFinite(k)) {
                    continue;
                }
                (string, string, string) l = (h, GetText(g, StringTable.asX()) ?? StringTable.GetString9(), i);
                // The display name falls back to the item's name field when the name entry is
                // absent.
                if (!_readings.TryAdd(l, (GetText(g, StringTable.yJ()) ?? h, k))) {
                    _ = d.Add(l);
                }
            }
        }
        foreach ((string, string, string) m in d) {
            _ = _readings.Remove(m);
        }
    }

    /// <summary>
    /// Both reports must supply VIN and ESN, and the comparison is exact and case-sensitive after
    /// normalisation; values from info files never count.
    /// </summary>
    internal bool IsSameVehicle(ReplayFolder c) {
        return c != null && _reportVin != null && _reportEsn != null && _reportVin == c._reportVin && _reportEsn == c._reportEsn;
    }

    internal bool IsSameWorkOrder(ReplayFolder c) {
        return IsSameVehicle(c) && WorkOrderStatus == StringTable.xI() && c.WorkOrderStatus == StringTable.xI() && !string.IsNullOrWhiteSpace(WorkOrderSource) && !string.IsNullOrWhiteSpace(c.WorkOrderSource);
    }

    /// <summary>
    /// Lazy: the vehicle check runs on first enumeration. Yields only readings present in both
    /// sessions, ordered by name and then code; ValueA is this session's value and ValueB the
    /// other's.
    /// </summary>
    internal IEnumerable<(string Name, string Id, string Code, double ValueA, double ValueB)> CompareReadings(ReplayFolder c) {
        if (IsSameVehicle(c)) {
            foreach ((string, string, string) k in _readings.Keys.Intersect(c._readings.Keys).OrderBy(x => x.Item1).ThenBy(x => x.Item3)) {
                (string Name, double Val) v = _readings[k];
                yield return (v.Name, k.Item2, k.Item3, v.Val, c._readings[k].Val);
            }
        }
    }

    /// <summary>
    /// Yields every (source, id) found in either session; a missing side yields null for its value.
    /// </summary>
    internal IEnumerable<(string Source, string Id, string ValueA, string ValueB, double? Delta)> CompareImages(ReplayFolder c) {
        if (IsSameWorkOrder(c)) {
            foreach ((string, string) k in _image.Keys.Union(c._image.Keys).OrderBy(x => x.Item1).ThenBy(x => x.Item2)) {
                _ = _image.TryGetValue(k, out string v);
                _ = c._image.TryGetValue(k, out string w);
                // Delta is B minus A only when both values parse as invariant floats and the
                // difference is finite. For example, "1.5" and "2" give 0.5, while a missing or
                // non-numeric side gives null.
                yield return (k.Item1, k.Item2, v, w, !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double t) || !double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out double u) || !double.IsFinite(u - t) ? null : u - t);
            }
        }
    }

    /// <summary>
    /// Case-insensitive session-name pattern; group 1 holds the date text parsed in Open.
    /// </summary>
    private static readonly Regex TenPhien = new(StringTable.asZ(), RegexOptions.IgnoreCase);

    private static readonly DateTimeStyles DateStyle = DateTimeStyles.AllowWhiteSpaces;

    /// <summary>
    /// Declaration order is the sort order used by ScanFolders.
    /// </summary>
    internal enum ReplayKind {
        Recorded,
        Other,
        Replay,
        Sample
    }

    /// <summary>
    /// CanReplay accepts Partial and Available.
    /// </summary>
    internal enum FrameStatus {
        Missing,
        Empty,
        Unreadable,
        Partial,
        Available
    }
}
