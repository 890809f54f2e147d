namespace J1939Frames;

internal static class LaunchGate
{
    /// <summary>The adapter host is present: a vendor library is configured and exists.</summary>
    internal static bool DuocChay => Alerts.VendorRecord.FromSettings() is { } v && File.Exists(v.LibraryPath);
}
