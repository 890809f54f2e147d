/*
 * Converts metric readings to imperial values and unit labels through one table when UseImperial
 * is set. UnitFormatter turns a value and its unit into invariant text through the same table. A
 * unit the table lacks stays metric.
 */
namespace Alerts;

/// <summary>Metric values and labels as the decoder gives them, or imperial ones.</summary>
internal static class UnitConverter
{
    internal static bool UseImperial;

    static readonly Dictionary<string, (string Label, double Factor, double Offset)> Imperial = new()
    {
        ["°C"] = ("°F", 1.8, 32),
        ["kPa"] = ("psi", 0.1450377, 0),
        ["km/h"] = ("mph", 0.6213712, 0),
        ["km"] = ("mi", 0.6213712, 0),
        ["L"] = ("gal", 0.2641721, 0),
        ["L/h"] = ("gal/h", 0.2641721, 0),
        ["Nm"] = ("lb·ft", 0.7375621, 0),
    };

    /// <summary>
    /// The conversion is value times factor plus offset, so 100 with "°C" gives 100·1.8+32 = 212. A
    /// null or unlisted unit, or UseImperial off, returns the value unchanged.
    /// </summary>
    internal static double Convert(double value, string unit) =>
        UseImperial && unit != null && Imperial.TryGetValue(unit, out var c) ? value * c.Factor + c.Offset : value;

    internal static string UnitLabel(string unit) =>
        UseImperial && unit != null && Imperial.TryGetValue(unit, out var c) ? c.Label : unit ?? "";
}

/// <summary>Signal names and values with their display units.</summary>
internal static class UnitFormatter
{
    internal static string FormatSignal(string signal) => signal ?? "";

    internal static void FormatValue(string signal, double value, string unit, out string valueText, out string unitText)
    {
        // The format "0.##" with the invariant culture keeps at most two decimals and uses a dot,
        // so 100 kPa in imperial becomes 14.50377 and shows as "14.5".
        valueText = UnitConverter.Convert(value, unit).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        unitText = UnitConverter.UnitLabel(unit);
    }
}
