using J1939Frames;

namespace Settings;

/// <summary>Read-only settings, taken from the command line once at start.</summary>
internal static class SettingsStore
{
    static ArgumentParser _args = new ArgumentParser(Array.Empty<string>());

    internal static void Load(string[] args) => _args = new ArgumentParser(args);

    internal static string Get(string key, string defaultValue) => _args.GetOrDefault(key, defaultValue);

    internal static bool Has(string key) => _args.HasKey(key);
}
