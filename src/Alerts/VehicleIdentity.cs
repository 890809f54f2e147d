/*
 * Builds a vehicle profile from a VIN: the make from its first three characters, model and series
 * from a catalogue keyed by its first eight, and the year from VehicleInfoFormatter. Small helpers
 * beside it trim calibration text, normalize archive codes and numbers, and format current and
 * selected gear from a measurement's Gt values.
 */
using J1939Frames;

namespace Alerts;

/// <summary>The make from the VIN's world manufacturer identifier (its first three characters).</summary>
internal static class VinDecoder
{
    static readonly Dictionary<string, string> Wmi = new()
    {
        ["1XK"] = "Kenworth", ["2XK"] = "Kenworth", ["1NK"] = "Kenworth", ["2NK"] = "Kenworth",
        ["1XP"] = "Peterbilt", ["2XP"] = "Peterbilt", ["1NP"] = "Peterbilt",
        ["1FU"] = "Freightliner", ["1FV"] = "Freightliner", ["3AK"] = "Freightliner", ["3AL"] = "Freightliner",
        ["1M1"] = "Mack", ["1M2"] = "Mack", ["4V4"] = "Volvo", ["4V5"] = "Volvo",
        ["1HT"] = "International", ["3HS"] = "International", ["5KJ"] = "Western Star",
    };

    /// <summary>
    /// The prefix is upper-cased before lookup, so "1xk…" matches "1XK". A null VIN, one shorter
    /// than three characters or an unlisted prefix gives null.
    /// </summary>
    internal static string GetMake(string vin) =>
        vin != null && vin.Length >= 3 && Wmi.TryGetValue(vin.Substring(0, 3).ToUpperInvariant(), out var make) ? make : null;
}

internal sealed class VehicleCatalogEntry
{
    public string Model, Series, DongCo, DungTich;
}

/// <summary>Model, series and engine by VIN; no catalogue data ships, so nothing is found.</summary>
internal static class VehicleCatalog
{
    static readonly Dictionary<string, VehicleCatalogEntry> Entries = new();

    /// <summary>
    /// The key is the VIN's first eight characters, upper-cased. A null VIN or one shorter than
    /// eight gives null.
    /// </summary>
    internal static VehicleCatalogEntry Find(string vin, bool replay = false) =>
        vin != null && vin.Length >= 8 && Entries.TryGetValue(vin.Substring(0, 8).ToUpperInvariant(), out var e) ? e : null;

    internal static string GetModelName(string vin, bool replay = false) => Find(vin, replay)?.Model;
}

internal sealed class VehicleProfile
{
    public string? Hang, Model, Series, Nam;
}

internal static class VehicleIdentityParser
{
    internal static VehicleProfile Parse(string? vin, bool replay)
    {
        var entry = VehicleCatalog.Find(vin, replay);
        // A year of 0 or below is left out of the profile as null, not written as "0".
        int year = VehicleInfoFormatter.ModelYear(vin);
        return new VehicleProfile { Hang = VinDecoder.GetMake(vin), Model = entry?.Model, Series = entry?.Series, Nam = year > 0 ? year.ToString() : null };
    }
}

internal static class CalibrationParser
{
    internal static string Describe(string description) => string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    /// <summary>
    /// Spaces are removed before the case-insensitive search, so "Viet Diesel" matches as well as
    /// "VIETDIESEL".
    /// </summary>
    internal static bool IsVietDiesel(string description) =>
        description != null && description.Replace(" ", "").Contains("VIETDIESEL", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Current and selected gear from ETC2.</summary>
internal static class TransmissionFormatter
{
    internal const string CurrentGear = "Transmission current gear", SelectedGear = "Transmission selected gear";

    internal static string Format(Measurement m)
    {
        bool co = m.Gt.TryGetValue(CurrentGear, out double hien), coChon = m.Gt.TryGetValue(SelectedGear, out double chon);
        if (!co && !coChon) return null;
        // A missing side shows as a dash, so a current gear of 5 alone gives "5 / —". Neither
        // value present gives null.
        return (co ? hien.ToString("0") : "—") + " / " + (coChon ? chon.ToString("0") : "—");
    }
}

internal static class SelectionArchive
{
    /// <summary>
    /// Null or whitespace-only codes give null. Others are trimmed and upper-cased, so " p0101 "
    /// becomes "P0101".
    /// </summary>
    internal static string NormalizeCode(string code) => string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();

    internal static string NormalizeNumber(string number) => string.IsNullOrWhiteSpace(number) ? null : number.Trim();
}
