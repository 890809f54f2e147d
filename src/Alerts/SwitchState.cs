/*
 * Three switch states numbered 0 to 2, and a default-initialized value is Tat.
 */
namespace Alerts
{
    internal enum SwitchState
    {
        Tat = 0,
        Bat = 1,
        KhongCo = 2
    }
}
