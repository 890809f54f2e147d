/*
 * Application display name kept as a const, so it is compiled into each caller.
 */
namespace Dashboard
{
    internal static class AppInfo
    {
        public const string Name = "MIROVIA Diag Technician";
    }
}
