/*
 * Mutable record of three strings and a bool, defaulting to null strings and false.
 */
namespace Alerts
{
    internal struct FaultInfo
    {
        public string Nhan;
        public string Value;
        public string Reason;
        public bool LaVietDiesel;
    }
}
