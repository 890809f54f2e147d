/*
 * Groups a warning type, switch state, alert level, text and bool; defaults to PhanhTay, Tat and
 * Do.
 */
namespace Alerts
{
    internal struct WarningEntry
    {
        public WarningType Hinh;
        public SwitchState Status;
        public AlertLevel Level;
        public string Text;
        public bool Nhay;
    }
}
