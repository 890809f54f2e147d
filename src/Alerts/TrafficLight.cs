/*
 * Three light states numbered 0 to 2, and a default-initialized value is Mo.
 */
namespace Alerts
{
    internal enum TrafficLight
    {
        Mo = 0,
        Vang = 1,
        Cam = 2
    }
}
