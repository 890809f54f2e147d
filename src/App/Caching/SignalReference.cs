/*
 * Identifies one signal by its bus source, optional PGN, number and name; Code formats the number
 * and appends the PGN only when one is present.
 */
namespace App.Caching;
internal readonly record struct SignalReference(BusSource Source, int? Pgn, int Number, string Signal)
{
    public SignalReference(J1939Frames.SignalReading reading) : this(new BusSource(reading.Nguon), reading.Pgn, reading.SignalNumber, reading.SignalName) { }
    public string Code { get {
            if(Pgn is null)return $"{Resources.StringTable.It()}{Number}";
            return $"{Resources.StringTable.IT()}{Number}{Resources.StringTable.aTM()}{Pgn}";
        } }
}
