/*
 * Holds four double readings, four bool flags and a string; HasFuelLevel and HasDefLevel accompany
 * FuelLevel and DefLevel, and every flag defaults to false.
 */
namespace Alerts
{
    internal struct SensorSnapshot
    {
        public double FuelLevel;
        public double DefLevel;
        public double NhietDef;
        public double NongDo;
        public bool HasFuelLevel;
        public bool HasDefLevel;
        public bool CoNhiet;
        public bool CoNongDo;
        public string Nguon;
    }
}
