/*
 * Three display modes numbered 0 to 2, and a default-initialized DisplayMode is Sang.
 */
namespace Alerts
{
    internal enum DisplayMode
    {
        Sang = 0,
        Toi = 1,
        HeThong = 2
    }
}
