/*
 * Builds a flat, unsorted list of timeline entries for one session folder from three optional
 * sources, in this order: an events.csv table, pairs of heading and value-change lines in
 * session.log, and named items from checked capture folders under captures. TraceEntry holds one
 * entry and picks its display title and English detail text from its Kind. Every stored time is in
 * milliseconds and must pass IsValidTime. Malformed lines, rows and folders are dropped, and an
 * I/O or permission error ends only the current file or folder, so entries added before it are
 * kept.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using J1939Frames;

namespace Dashboard;

/// <summary>
/// One timeline entry, with its time in milliseconds. Kind selects both the title and the detail
/// rewriting below, so Kind strings must match those cases exactly.
/// </summary>
internal sealed record TraceEntry(
    double Milliseconds,
    string Kind,
    string Source,
    string Name,
    string Detail )
{
    /// <summary>
    /// Clamps to the same 0..1e12 range that IsValidTime accepts, then formats as minutes and
    /// seconds, adding whole hours once the value reaches one hour. For example, 3,725,000 ms gives
    /// "1 sa 02:05" and 125,000 ms gives "02:05".
    /// </summary>
    internal static string FormatDuration( double ms )
    {
        var age = TimeSpan.FromMilliseconds( Math.Clamp( ms, 0, 1e12 ) );
        return age.TotalHours >= 1
            ? ( (long)age.TotalHours ).ToString( CultureInfo.InvariantCulture ) + " sa " + age.ToString( @"mm\:ss" )
            : age.ToString( @"mm\:ss" );
    }

    /// <summary>
    /// Known Kinds get a localized title. Any other Kind is shown as it is.
    /// </summary>
    internal string Title => Kind switch
    {
        "SPN" => Formatter.Localize( "Thêm SPN", "SPN added" ),
        "SPN hết" => Formatter.Localize( "SPN hết", "SPN cleared" ),
        "Lỗi" => Formatter.Localize( "Thêm lỗi", "Fault added" ),
        "Mã lỗi hết" => Formatter.Localize( "Mã lỗi hết", "Fault cleared" ),
        "Mất kết nối" => Formatter.Localize( "Mất kết nối", "Disconnected" ),
        "HeavyStopped" => Formatter.Localize( "Dừng nạp dài", "Heavy stopped" ),
        "HeavySkipped" => Formatter.Localize( "Bỏ qua dài", "Heavy skipped" ),
        _=> Kind
    };

    internal string DisplayDetail
    {
        // Detail is returned unchanged when English is off or there is nothing to translate.
        // Otherwise fixed substrings are replaced by ordinal match, in the order listed, for the
        // Kinds that have rules.
        get
        {
            if( !Formatter.En || string.IsNullOrEmpty( Detail ) )
                return Detail;
            return Kind switch
            {
                "SPN" => Detail.Replace( "vùng", "range", StringComparison.Ordinal )
                               .Replace( "đang", "currently", StringComparison.Ordinal )
                               .Replace( "ngoài", "outside", StringComparison.Ordinal ),
                "Lỗi" => Detail.Replace( "nhấp nháy", "blinking", StringComparison.Ordinal )
                                .Replace( "nguồn SA", "source ", StringComparison.Ordinal )
                                .Replace( "mã ", "code ", StringComparison.Ordinal )
                                .Replace( "vùng đèn", "lamp range", StringComparison.Ordinal ),
                "HeavySkipped" or "HeavyStopped" or "Mất kết nối" =>
                    Detail.Replace( "vùng đèn", "lamp range", StringComparison.Ordinal ),
                _=> Detail
            };
        }
    }
}

internal static class TraceReader
{
    /// <summary>
    /// The first line of monitor.csv must equal this header exactly, or the capture is skipped.
    /// </summary>
    const string MonitorCsv = App.Caching.SessionRecorder.CsvHeader;

    /// <summary>
    /// Accepts only finite values from 0 to 1e12, which rules out NaN, infinities and negative
    /// times.
    /// </summary>
    internal static bool IsValidTime( double ms ) => double.IsFinite( ms ) && ms >= 0 && ms <= 1e12;

    /// <summary>
    /// Parses with the invariant culture so that a '.' decimal separator works in every locale.
    /// </summary>
    static bool TryParseTime( string text, out double value ) =>
        double.TryParse( text, NumberStyles.Float, CultureInfo.InvariantCulture, out value ) && IsValidTime( value );

    /// <summary>
    /// Appends the events.csv entries first, then the session.log entries, then the capture
    /// entries, without sorting. The stop callback is checked before every line and every capture
    /// folder, and the list built so far is returned when it fires.
    /// </summary>
    internal static List<TraceEntry> LoadEntries( string dir, Func<bool> stop )
    {
        var result = new List<TraceEntry>();
        Read( Path.Combine( dir, "events.csv" ), r =>
        {
            // A file whose first line differs from this header yields no entries.
            if( r.ReadLine() != "time_ms,kind,source,name,detail" )
                return;
            while( !stop() && r.ReadLine() is { } line )
            {
                var f = LogHub.Fields( line );
                // A row needs exactly five fields, a non-blank kind, and a time that stays valid
                // both as parsed and after scaling by 1000.
                if( f.Length != 5 || !TryParseTime( f[0], out var ms ) ||
                    !IsValidTime( ms * 1000 ) || string.IsNullOrWhiteSpace( f[1] ) )
                    continue;
                result.Add( new TraceEntry( ms * 1000, f[1], f[2], f[3], f[4] ) );
            }
        } );
        Read( Path.Combine( dir, "session.log" ), r =>
        {
            // Holds the most recent heading line until a value-change line uses it.
            string? source = null;
            while( !stop() && r.ReadLine() is { } l )
            {
                // A heading line replaces any heading that has not been used yet, so only the last
                // heading before a value change counts.
                if( l.StartsWith( "# node ", StringComparison.Ordinal ) || l.StartsWith( "SPN transition for ", StringComparison.Ordinal ) )
                    source = l.Trim();
                if( source is not null &&
                    Regex.Match( l, """^(?<ms>\d+(?:\.\d+)?) Value changed: f=0x[0-9A-F]{5}#""" ) is { Success: true } m &&
                    TryParseTime( m.Groups[1].Value, out var ms ) &&
                    IsValidTime( ms * 1000 ) )
                {
                    // Cuts the trimmed heading at its last "; z=". For example, "SPN transition
                    // for X; z=3" becomes "SPN transition for X".
                    var z = source.LastIndexOf( "; z=", StringComparison.Ordinal );
                    result.Add( new TraceEntry( ms * 1000, "SPN", "heavy", z < 0 ? source : source[ ..z ], "" ) );
                    if( m.Groups[2].Success &&
                        TryParseTime( m.Groups[2].Value, out var exception ) &&
                        exception >= ms && IsValidTime( exception * 1000 ) )
                        result.Add( new TraceEntry( exception * 1000, "LampFlash", "heavy", source, "" ) );
                    // Clears the heading, so each heading produces at most one entry.
                    source = null;
                }
            }
        } );
        Scan( dir, stop, result );
        return result;
    }

    /// <summary>
    /// A missing file is skipped silently. Because parse adds entries directly to the shared list,
    /// a read error partway through keeps the entries read before it.
    /// </summary>
    static void Read( string path, Action<StreamReader> parse )
    {
        if( !File.Exists( path ) )
            return;
        try
        {
            using var reader = File.OpenText( path );
            parse( reader );
        }
        catch( IOException ) { }
        catch( UnauthorizedAccessException ) { }
    }

    /// <summary>
    /// Every subfolder of captures is checked on its own, and any failure skips only that folder.
    /// Its items become SPN entries whose source is the capture id.
    /// </summary>
    static void Scan( string dir, Func<bool> stop, List<TraceEntry> result )
    {
        var root = Path.Combine( dir, "captures" );
        if( !Directory.Exists( root ) )
            return;
        try
        {
            foreach( var folder in Directory.EnumerateDirectories( root ) )
            {
                if( stop() )
                    return;
                var id = Path.GetFileName( folder );
                // Only folder names in the hyphenated 36-character GUID form are accepted.
                if( !Guid.TryParseExact( id, "D", out _ ) )
                    continue;
                var csv = Path.Combine( folder, "monitor.csv" );
                var manifest = Path.Combine( folder, "manifest.json" );
                if( !File.Exists( manifest ) || !File.Exists( csv ) )
                    continue;
                try
                {
                    using var jsonStream = File.OpenRead( manifest );
                    // Manifests larger than 64 KiB are skipped before any JSON parsing.
                    if( jsonStream.Length > 65536 )
                        continue;
                    using var doc = JsonDocument.Parse( jsonStream );
                    var manifestRoot = doc.RootElement;
                    if( !PropertyIs( manifestRoot, "formatVersion", JsonValueKind.Number, out var version ) || !version.TryGetInt32( out var v ) || v != 1 )
                        continue;
                    // The manifest must name this folder as its captureId and this session folder
                    // (ignoring case) as its sessionDirectory. It must also have a valid time
                    // range and an entityCounts array of at most 32 rows.
                    if( !PropertyIs( manifestRoot, "captureId", JsonValueKind.String, out var cid ) || cid.GetString() != id ||
                        !PropertyIs( manifestRoot, "sessionDirectory", JsonValueKind.String, out var session ) || !string.Equals( session.GetString(), Path.GetFileName( dir ), StringComparison.OrdinalIgnoreCase ) ||
                        !TimeRange( manifestRoot, out var min, out var max ) ||
                        !PropertyIs( manifestRoot, "entityCounts", JsonValueKind.Array, out var counts ) || counts.GetArrayLength() > 32 )
                        continue;
                    using var reader = File.OpenText( csv );
                    if( reader.ReadLine() != MonitorCsv )
                        continue;
                    // Tracks components already added, so that only the first valid row for each
                    // component becomes an entry.
                    var ids = new HashSet<int>();
                    foreach( var row in counts.EnumerateArray() )
                    {
                        // A row is kept only if its component is a positive int, its seconds
                        // scaled to ms fall inside [min, max], and its name is a string. For
                        // example, with min 0 and max 5000, seconds 4.5 gives 4500 and is kept,
                        // while 6 gives 6000 and is dropped.
                        if( !PropertyIs( row, "component", JsonValueKind.Number, out var cp ) ||
                            !cp.TryGetInt32( out var component ) || component <= 0 ||
                            !Number( row, "seconds", out var seconds ) || seconds * 1000 < min || seconds * 1000 > max ||
                            !PropertyIs( row, "name", JsonValueKind.String, out var name ) )
                            continue;
                        var text = name.GetString();
                        // Names must have 1 to 80 characters and must not be only whitespace.
                        if( text is { Length: > 0 and <= 80 } && !string.IsNullOrWhiteSpace( text ) &&
                            ids.Add( component ) )
                            result.Add( new TraceEntry( seconds * 1000, "SPN", id, text, "" ) );
                    }
                }
                catch( JsonException ) { }
                catch( IOException ) { }
                catch( UnauthorizedAccessException ) { }
            }
        }
        catch( IOException ) { }
        catch( UnauthorizedAccessException ) { }
    }

    /// <summary>
    /// Outputs the manifest's minimumTimeMs and maximumTimeMs, but returns false unless min ≤ max,
    /// status is "ok" or "truncated", captureDirectory is non-blank, and entityCountsTruncated is a
    /// non-negative int.
    /// </summary>
    static bool TimeRange( JsonElement root, out double min, out double max )
    {
        min = max = 0;
        if( !Number( root, "minimumTimeMs", out min ) || !Number( root, "maximumTimeMs", out max ) || min > max ||
            !PropertyIs( root, "status", JsonValueKind.String, out var status ) || ( status.GetString() is not "ok" and not "truncated" ) ||
            !PropertyIs( root, "captureDirectory", JsonValueKind.String, out var directory ) || string.IsNullOrWhiteSpace( directory.GetString() ) ||
            !PropertyIs( root, "entityCountsTruncated", JsonValueKind.Number, out var truncatedCount ) || !truncatedCount.TryGetInt32( out var truncated ) ||
            truncated < 0 )
            return false;
        // A nonzero truncated count requires numeric minimalSeconds ≤ maximalSeconds inside [min,
        // max] once scaled to ms; zero requires both to be JSON null.
        if( truncated != 0 )
            return Number( root, "minimalSeconds", out var first ) && Number( root, "maximalSeconds", out var last ) &&
                   first * 1000 >= min && last >= first && last * 1000 <= max;
        // Both properties must be present and set to null. A missing property fails the check.
        return PropertyIs( root, "minimalSeconds", JsonValueKind.Null, out _ ) && PropertyIs( root, "maximalSeconds", JsonValueKind.Null, out _ );
    }

    /// <summary>
    /// Accepts a JSON number only if it fits a double and passes IsValidTime, so negative seconds
    /// or times are rejected.
    /// </summary>
    static bool Number( JsonElement element, string name, out double value )
    {
        value = 0;
        return PropertyIs( element, name, JsonValueKind.Number, out var p ) && p.TryGetDouble( out value ) && IsValidTime( value );
    }

    /// <summary>
    /// Returns false for a non-object element, a missing property, or a property of any other JSON
    /// kind.
    /// </summary>
    static bool PropertyIs( JsonElement element, string name, JsonValueKind kind, out JsonElement value )
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty( name, out value ) && value.ValueKind == kind;
    }
}
