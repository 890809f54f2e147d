/*
 * Holds one time-bounded capture of parsed signal readings in a preallocated array, plus up to 32
 * labelled markers. Record and AddMarker accept input only inside Start to Deadline while the
 * capture is open. Reaching the deadline or the sample limit, or calling CloseAt, fixes End and
 * EndReason, and the first close wins. Save sorts the samples by time once, then writes
 * signals.csv and session.json under captures/Id. GetWindow and the CSV export rely on that sorted
 * order for their binary searches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Dashboard;
using J1939Frames;

namespace App.Caching;

/// <summary>
/// ToString prints seconds to one decimal, so time_ms 12345 becomes "12.3 s - label".
/// </summary>
internal sealed record Marker(int id, double time_ms, string label)
{
    public override string ToString() => $"{time_ms / 1000:0.0} s - {label}";
}

/// Copies already parsed samples; it never creates a VCI/J2534 session nor sends CAN traffic.
internal sealed class SessionRecorder
{
    /// <summary>
    /// At most 120000 samples and 300 seconds per capture; the array is sized to the sample limit
    /// up front.
    /// </summary>
    public const int SampleLimit = 120_000;
    public const int DurationSeconds = 300;
    public const int MarkerLimit = 32;
    public const int MarkerLength = 80;
    public const string CsvHeader =
        "session_directory,capture_id,time_ms,protocol,channel,source_address,j1939_name,"
        + "component_id,pgn,spn,pid,signal,value_si,unit_si,quality";

    private readonly List<Marker> _markers = [];
    /// <summary>
    /// Only the first SampleCount entries hold data; the rest stay default.
    /// </summary>
    private readonly SampleEntry[] _samples;
    private readonly int _sampleLimit;
    /// <summary>
    /// Null until the first accepted sample; the close logic treats null as Start.
    /// </summary>
    private double? _largestTime;
    private bool _sorted;

    public readonly string SessionPath;
    public readonly string Id;
    public readonly string EngineAtStart;
    public readonly double Start;
    public readonly double Deadline;
    public int SampleCount { get; private set; }
    public string? EndReason { get; private set; }
    public double End { get; private set; }
    public IReadOnlyList<Marker> Markers => _markers;
    public string DirectoryPath => Path.Combine(SessionPath, "captures", Id);
    private string SessionDirectory => Path.GetFileName(SessionPath);

    internal SessionRecorder(string sessionPath, double now, string engineAtStart,
        int sampleLimit = SampleLimit, int seconds = DurationSeconds)
    {
        // Trimming the trailing separator lets SessionDirectory return the last folder name, so
        // "/data/s1/" gives "s1" rather than an empty name.
        SessionPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionPath));
        Id = Guid.NewGuid().ToString("N");
        Start = now;
        // Seconds become milliseconds: with now 1000 and the default 300 s, Deadline is 301000.
        Deadline = now + seconds * 1000d;
        EngineAtStart = engineAtStart;
        _sampleLimit = sampleLimit;
        _samples = new SampleEntry[_sampleLimit];
    }

    internal void Record(SignalReading sample)
    {
        // The finite check drops NaN and infinities, which the comparisons would let through.
        if (EndReason is not null || sample.ThoiDiemMs < Start || !double.IsFinite(sample.ThoiDiemMs)) return;
        if (sample.ThoiDiemMs > Deadline)
        {
            // A sample past the deadline closes the capture at exactly Deadline and is itself
            // discarded.
            CloseAt(Deadline, "time_limit");
            return;
        }

        _largestTime = Math.Max(_largestTime ?? Start, sample.ThoiDiemMs);
        _samples[SampleCount] = new(sample, SampleCount);
        // Closing on the last free slot stops any later write past the array end. For example,
        // with a limit of 3 the third sample closes the capture at the largest time seen.
        if (++SampleCount == _sampleLimit)
            CloseAt(_largestTime.Value, "sample_limit");
    }

    internal bool AddMarker(double time, string? label)
    {
        // Markers face the same window, finiteness and closed-capture rules as samples, plus the
        // count limit and a non-blank label.
        if (EndReason is not null || time < Start || time > Deadline || !double.IsFinite(time)
            || _markers.Count >= MarkerLimit || string.IsNullOrWhiteSpace(label))
            return false;
        label = label.Trim();
        // Ids run from 1 in the order added, and labels are cut to 80 characters after trimming.
        _markers.Add(new(_markers.Count + 1, time,
            label.Length > MarkerLength ? label[..MarkerLength] : label));
        return true;
    }

    internal void CloseAt(double time, string reason)
    {
        // Later closes are ignored, so the first reason and End stay fixed.
        if (EndReason is not null) return;
        // With no markers, Start stands in and has no effect on the maximum.
        double lastMarker = _markers.Count == 0 ? Start : _markers.Max(x => x.time_ms);
        // End never falls before the latest sample or latest marker, and it stays within Start to
        // Deadline. For example, Start 0, time 5000, samples up to 7000 and a marker at 6000 give
        // End 7000.
        End = Math.Clamp(Math.Max(Math.Max(time, _largestTime ?? Start), lastMarker), Start, Deadline);
        EndReason = reason;
    }

    internal void Save()
    {
        // Sorting happens once, and FindIndex needs time order to search correctly.
        if (!_sorted)
        {
            // The index after capture time keeps ingestion order stable for equal capture times.
            Array.Sort(_samples, 0, SampleCount, Comparer<SampleEntry>.Create(static (left, right) =>
            {
                SignalReading first = left.Sample;
                int comparison = first.ThoiDiemMs.CompareTo(right.Sample.ThoiDiemMs);
                return comparison == 0 ? left.Sequence.CompareTo(right.Sequence) : comparison;
            }));
            _sorted = true;
        }
        // Both files then go through WriteFile, which writes to a ".tmp" sibling and moves it over
        // the target.
        Directory.CreateDirectory(DirectoryPath);
        WriteFile(Path.Combine(DirectoryPath, "signals.csv"), WriteSignals);
        WriteFile(Path.Combine(DirectoryPath, "session.json"), WriteSummary);
    }

    /// Finds the sample range from before seconds ahead of a marker to after seconds past it.
    internal (double first, double last, int count)? GetWindow(Marker marker, int before, int after)
    {
        if (SampleCount == 0 || marker is null || !_markers.Contains(marker) || before < 0 || after < 0)
            return null;
        // before and after are seconds. For a marker at 10000 ms with before 2 and after 3, the
        // range is 8000 to 13000 ms, narrowed to the first and last sample times.
        double first = Math.Max(_samples[0].Sample.ThoiDiemMs, marker.time_ms - before * 1000d);
        double last = Math.Min(_samples[SampleCount - 1].Sample.ThoiDiemMs, marker.time_ms + after * 1000d);
        if (first > last) return null;
        // start is the first sample at or after first, and end is one past the last sample at or
        // before last, so end minus start is the count.
        int start = FindIndex(first, false), end = FindIndex(last, true);
        return start < end
            ? (_samples[start].Sample.ThoiDiemMs, _samples[end - 1].Sample.ThoiDiemMs, end - start)
            : null;
    }

    /// <summary>
    /// Binary search over the sorted samples: it returns the first index with time not below the
    /// target, or, when inclusive, the first index with time above it.
    /// </summary>
    private int FindIndex(double time, bool inclusive)
    {
        int low = 0, high = SampleCount;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            double t = _samples[mid].Sample.ThoiDiemMs;
            if (t < time || (inclusive && t == time)) low = mid + 1;
            else high = mid;
        }
        return low;
    }

    internal void WriteSamples(TextWriter writer, double first, double last)
    {
        writer.WriteLine(CsvHeader);
        // Invariant culture keeps decimal points and digits the same on every machine.
        string sessionDirectory = EscapeCsv(SessionDirectory);
        var inv = CultureInfo.InvariantCulture;
        int end = FindIndex(last, true);
        for (int i = FindIndex(first, false); i < end; i++)
        {
            SignalReading sample = _samples[i].Sample;
            EcuIdentity source = sample.Nguon;
            double? value = SiConverter.ToSi(sample);
            // Null fields join as empty columns, Name is written as 16 hex digits, and quality is
            // "unknown" whenever the SI conversion returns null.
            writer.WriteLine(string.Join(',',
                [
                    sessionDirectory, Id, sample.ThoiDiemMs.ToString("F6", inv), EscapeCsv(source.GiaoThuc),
                    source.Kenh?.ToString(inv), source.Address.ToString(inv),
                    source.Name?.ToString("X16", inv), EscapeCsv(source.ComponentId), sample.Pgn?.ToString(inv),
                    sample.Spn?.ToString(inv), sample.Pid?.ToString(inv), EscapeCsv(sample.SignalName),
                    value?.ToString("F6", inv), EscapeCsv(sample.Unit), value is null ? "unknown" : "ok"
                ]));
        }
    }

    internal void WriteFileAtomic(string path, double first, double last)
    {
        // Same-directory rename gives any CSV reader either the previous export or the complete
        // new file, never a partially-flushed header/sample set.
        string temp = path + ".tmp." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var f = new StreamWriter(temp, false, new UTF8Encoding(false))) WriteSamples(f, first, last);
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only removes
            // leftovers from a failed write or move.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static string EscapeCsv(string? value)
    {
        if (value is null) return "";
        // Only values containing CR, LF, a quote or a comma are quoted, with inner quotes doubled,
        // so a"b,c becomes "a""b,c".
        return value.AsSpan().IndexOfAny("\r\n\",") < 0
            ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static void WriteFile(string path, Action<TextWriter> write)
    {
        string temp = path + ".tmp";
        using (var f = new StreamWriter(temp, false, new UTF8Encoding(false))) write(f);
        File.Move(temp, path, true);
    }

    private void WriteSignals(TextWriter writer) => WriteSamples(writer, Start, End);

    /// <summary>
    /// first_sample_ms and last_sample_ms are null for an empty capture. Markers serialize with
    /// their record property names id, time_ms and label.
    /// </summary>
    private void WriteSummary(TextWriter writer) => writer.Write(JsonSerializer.Serialize(new
    {
        schema = 1,
        capture_id = Id,
        session_directory = SessionDirectory,
        start_time_ms = Start,
        end_time_ms = End,
        first_sample_ms = SampleCount == 0 ? (double?)null : _samples[0].Sample.ThoiDiemMs,
        last_sample_ms = SampleCount == 0 ? (double?)null : _samples[SampleCount - 1].Sample.ThoiDiemMs,
        sample_count = SampleCount,
        engine_at_start = EngineAtStart,
        end_reason = EndReason,
        markers = _markers
    }, new JsonSerializerOptions { WriteIndented = true }));

    /// Payload and original sequence stay together through sorting.
    private readonly record struct SampleEntry(SignalReading Sample, int Sequence);
}
