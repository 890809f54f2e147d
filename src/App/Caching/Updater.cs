// Stand-in for the update channel: its server is not part of this program, so nothing is ever
// installed.
namespace App.Caching;

/// <summary>The update channel; its server is not part of this program, so nothing is installed.</summary>
internal static class Updater
{
    /// <summary>Asked before an update is installed.</summary>
    internal static Func<bool> CoTheCai = () => false;

    internal static void Shutdown() { }
}
