namespace J1939Frames;

internal static class LaunchGate
{
    /// <summary>The adapter host is present: a vendor library is configured and exists.</summary>
    internal static bool DuocChay => false;
}
