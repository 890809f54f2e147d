/*
 * Keys a reading's bus endpoint by protocol, optional channel, address and optional name, and
 * formats it as a display label.
 */
namespace App.Caching;
internal readonly record struct BusSource(string Protocol, int? Channel, int Address, ulong? Name)
{
    public BusSource(J1939Frames.EcuIdentity ecu) : this(ecu.GiaoThuc, ecu.Kenh, ecu.Address, ecu.Name) { }
    /// <summary>
    /// A null Channel or Name puts a fixed resource string in its place, and the middle piece
    /// depends on whether Protocol equals one resource string.
    /// </summary>
    public string Label => Protocol + Resources.StringTable.GetString152() + (Channel is null ? Resources.StringTable.aTh() : Resources.StringTable.aTI() + Channel) + Resources.StringTable.GetString152() + (Protocol == Resources.StringTable.GetString154() ? Resources.StringTable.oZ() : Resources.StringTable.akD()) + $"{Resources.StringTable.GetString244()}{Address.ToString(Resources.StringTable.GetString165())}" + (Name is null ? Resources.StringTable.GetString9() : $"{Resources.StringTable.aTi()}{Name.Value.ToString(Resources.StringTable.Qb())}");
}
