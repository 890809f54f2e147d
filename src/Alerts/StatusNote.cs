/*
 * Pairs a note string with an IsGood flag, defaulting to null and false.
 */
namespace Alerts
{
    internal struct StatusNote
    {
        public string Note;
        public bool IsGood;
    }
}
