/*
 * Four alert levels numbered 0 to 3, and a default-initialized AlertLevel is Do.
 */
namespace Alerts
{
    internal enum AlertLevel
    {
        Do = 0,
        Cam = 1,
        Vang = 2,
        Diem = 3
    }
}
