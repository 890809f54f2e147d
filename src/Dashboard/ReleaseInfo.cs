/*
 * Two release constants, a true flag and a remark string, both compiled into callers.
 */
namespace Dashboard
{
    internal static class ReleaseInfo
    {
        public const bool CoKenh = true;
        public const string Remark = "Signed updates are checked through the dedicated Avalonia product channel.";
    }
}
