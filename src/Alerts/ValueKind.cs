/*
 * Four value kinds numbered 0 to 3, and a default-initialized value is So.
 */
namespace Alerts
{
    internal enum ValueKind
    {
        So = 0,
        Chu = 1,
        Khong = 2,
        Trong = 3
    }
}
