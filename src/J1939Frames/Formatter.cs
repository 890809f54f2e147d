namespace J1939Frames;

/// <summary>Picks the Vietnamese (first) or English (second) text; English with the setting lang:en.</summary>
internal static class Formatter
{
    internal static bool En => Settings.SettingsStore.Get("lang", "vi") == "en";

    internal static string Localize(string vi, string en) => En ? en : vi;

    internal static string Join(string first, string second) => first + second;

    internal static string Format(string format, string arg) => string.Format(format, arg);
}
