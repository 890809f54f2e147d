/*
 * Four indicator colors numbered 0 to 3, and a default-initialized value is Mo.
 */
namespace Alerts
{
    internal enum IndicatorColor
    {
        Mo = 0,
        Diem = 1,
        Xanh = 2,
        Vang = 3
    }
}
