/*
 * Sorts signals by name into fixed system groups and sets how long a gap between samples still
 * counts as continuous. Matches tests a signal's name against the group's ordinal, case-sensitive
 * set, and GetWeight picks the freshness span that SeriesBuffer uses by default.
 */
using System;
namespace Dashboard;
internal static class SignalFilter
{
    /// <summary>
    /// Some names appear in more than one set, so a signal can match several groups.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> Engine = new(StringComparer.Ordinal)
    {
        Resources.StringTable.GetString111(),Resources.StringTable.eJ(),Resources.StringTable.eo(),Resources.StringTable.ef(),Resources.StringTable.eR(),
        Resources.StringTable.eW(),Resources.StringTable.aTp()
    };
    static readonly System.Collections.Generic.HashSet<string> Aftertreatment = new(StringComparer.Ordinal)
    {
        Resources.StringTable.fa(),Resources.StringTable.fb(),Resources.StringTable.fC(),Resources.StringTable.fc(),Resources.StringTable.FH(),
        Resources.StringTable.fe(),Resources.StringTable.Hn(),Resources.StringTable.fF(),Resources.StringTable.fT(),Resources.StringTable.FI(),
        Resources.StringTable.fV(),Resources.StringTable.fW()
    };
    static readonly System.Collections.Generic.HashSet<string> DpfRegeneration = new(StringComparer.Ordinal)
    {
        Resources.StringTable.HL(),Resources.StringTable.HQ(),Resources.StringTable.Hn(),Resources.StringTable.Hm(),Resources.StringTable.GetString104(),
        Resources.StringTable.fW(),Resources.StringTable.fw(),Resources.StringTable.fs(),Resources.StringTable.fe(),Resources.StringTable.fT(),
        Resources.StringTable.FI(),Resources.StringTable.fV(),Resources.StringTable.FH()
    };
    /// <summary>
    /// Group values not listed here match nothing; DpfRegeneration also requires a PGN, so a
    /// number-only signal never qualifies even when its name is listed.
    /// </summary>
    public static bool Matches(App.Caching.SystemGroup Group, App.Caching.SignalReference Signal) => Group switch
    {
        App.Caching.SystemGroup.All => true,App.Caching.SystemGroup.Engine => Engine.Contains(Signal.Signal),
        App.Caching.SystemGroup.Aftertreatment => Aftertreatment.Contains(Signal.Signal),
        App.Caching.SystemGroup.DpfRegeneration => Signal.Pgn is not null && DpfRegeneration.Contains(Signal.Signal),
        _ => false
    };
    /// <summary>
    /// Five listed names get 10,000 and all others 3,000; Build starts a new line segment after a
    /// gap between samples longer than this.
    /// </summary>
    public static double GetWeight(App.Caching.SignalReference s) => s.Signal == Resources.StringTable.fC() || s.Signal == Resources.StringTable.fc() || s.Signal == Resources.StringTable.eJ() || s.Signal == Resources.StringTable.fe() || s.Signal == Resources.StringTable.Hn() ? 10000 : 3000;
}
