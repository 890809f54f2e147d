/*
 * Holds the data types behind a page's fault table and rows, and the lookups that fill them. FMI
 * meanings come from a fixed bilingual list, and SPN names come from the decoder's table. Role
 * names come from the J1939 preferred source addresses, and OEM fault status comes from one
 * number. Brand-specific lookups return empty strings, null, false or an empty list, so only the
 * generic J1939 texts ever carry content.
 */
using J1939Frames;

namespace App.Caching;

/// <summary>One entry that a code's lookup finds: code, description, brand, source and lamp.</summary>
internal sealed class FaultCodeEntry
{
    public string Ma = "", MoTa = "", Hang = "", Nguon = "", Den = "";
    /// <summary>
    /// Muc is the level that FaultLookup.LevelOf reads back.
    /// </summary>
    public int Muc;
}

/// <summary>An OEM fault read outside DM1/DM2.</summary>
internal sealed class OemFault
{
    /// <summary>
    /// St is read by OemFaultStatus, where 0 means active and any other value means stored.
    /// </summary>
    public int Sa, St, Count;
    public string Hang, Ma, MoTa;
    public bool LegacyMx;
}

/// <summary>
/// Fault-code lookups from public J1939 data: the FMI meanings (J1939-73) and the names of the SPNs
/// that the decoder knows. There are no brand tables, so brand lookups find nothing.
/// </summary>
internal static class FaultLookup
{
    /// <summary>
    /// Indexed directly by FMI number, so the order must stay FMI 0 through 21. Each pair holds the
    /// Vietnamese text first and the English text second, matching the argument order of
    /// Formatter.Localize.
    /// </summary>
    static readonly (string Vi, string En)[] Fmi =
    [
        ("Dữ liệu hợp lệ nhưng trên ngưỡng bình thường – mức nặng nhất", "Data valid but above normal operational range – most severe level"),
        ("Dữ liệu hợp lệ nhưng dưới ngưỡng bình thường – mức nặng nhất", "Data valid but below normal operational range – most severe level"),
        ("Dữ liệu thất thường, chập chờn hoặc sai", "Data erratic, intermittent or incorrect"),
        ("Điện áp trên mức bình thường hoặc chập nguồn cao", "Voltage above normal, or shorted to high source"),
        ("Điện áp dưới mức bình thường hoặc chập nguồn thấp", "Voltage below normal, or shorted to low source"),
        ("Dòng điện dưới mức bình thường hoặc hở mạch", "Current below normal or open circuit"),
        ("Dòng điện trên mức bình thường hoặc chạm mát", "Current above normal or grounded circuit"),
        ("Hệ cơ khí không đáp ứng hoặc lệch chỉnh", "Mechanical system not responding or out of adjustment"),
        ("Tần số, độ rộng xung hoặc chu kỳ bất thường", "Abnormal frequency or pulse width or period"),
        ("Tốc độ cập nhật bất thường", "Abnormal update rate"),
        ("Tốc độ thay đổi bất thường", "Abnormal rate of change"),
        ("Không rõ nguyên nhân gốc", "Root cause not known"),
        ("Thiết bị hoặc linh kiện thông minh hỏng", "Bad intelligent device or component"),
        ("Sai hiệu chuẩn", "Out of calibration"),
        ("Hướng dẫn đặc biệt", "Special instructions"),
        ("Dữ liệu hợp lệ nhưng trên ngưỡng bình thường – mức nhẹ nhất", "Data valid but above normal operating range – least severe level"),
        ("Dữ liệu hợp lệ nhưng trên ngưỡng bình thường – mức vừa", "Data valid but above normal operating range – moderately severe level"),
        ("Dữ liệu hợp lệ nhưng dưới ngưỡng bình thường – mức nhẹ nhất", "Data valid but below normal operating range – least severe level"),
        ("Dữ liệu hợp lệ nhưng dưới ngưỡng bình thường – mức vừa", "Data valid but below normal operating range – moderately severe level"),
        ("Dữ liệu mạng nhận được bị lỗi", "Received network data in error"),
        ("Dữ liệu trôi lên cao", "Data drifted high"),
        ("Dữ liệu trôi xuống thấp", "Data drifted low"),
    ];

    /// <summary>
    /// Brand SPN names are empty for every brand and SPN.
    /// </summary>
    internal static string BrandSpnName(string hang, int spn) => "";
    /// <summary>The name of an SPN that the decoder knows, or null.</summary>
    internal static string SpnName(int spn, string hang) => FrameDecoder.Table.FirstOrDefault(s => s.Number == spn).Name;
    /// <summary>
    /// A new empty list is returned on each call, so no two callers share one list.
    /// </summary>
    internal static List<FaultCodeEntry> FindEntries(int spn, int fmi, string hang) => new List<FaultCodeEntry>();
    internal static int LevelOf(FaultCodeEntry v) => v.Muc;
    /// <summary>
    /// BrandName, IsKnownBrand and BrandCodePrefix give the same answer for every brand: empty text
    /// or false.
    /// </summary>
    internal static string BrandName(string hang) => "";
    internal static bool IsKnownBrand(string hang) => false;

    /// <summary>The meaning of an FMI: 0–21 as defined, 22–30 reserved, 31 condition exists.</summary>
    internal static string FmiMeaning(int fmi) =>
        fmi >= 0 && fmi < Fmi.Length ? Formatter.Localize(Fmi[fmi].Vi, Fmi[fmi].En)
        : fmi == 31 ? Formatter.Localize("Tình trạng đang tồn tại", "Condition exists")
        : Formatter.Localize("Dành riêng", "Reserved");

    internal static string BrandCodePrefix(string hang) => "";
    /// <summary>
    /// The lamp text is passed through unchanged.
    /// </summary>
    internal static string LampText(string den) => den;
}

/// <summary>OEM fault status.</summary>
internal static class OemFaultStatus
{
    /// <summary>
    /// Only status 0 is active. Any other value, negative ones included, is labelled stored.
    /// </summary>
    internal static bool IsActive(int st) => st == 0;
    internal static string StatusLabel(int st) => IsActive(st) ? Formatter.Localize("Đang có", "Active") : Formatter.Localize("Đã lưu", "Stored");
}

/// <summary>Source addresses: the label with its number; no SID tables.</summary>
internal static class SourceAddresses
{
    /// <summary>
    /// There is no system or SID data, so SystemOf gives empty text and SidName gives null for any
    /// input.
    /// </summary>
    internal static string SystemOf(int sa) => "";
    internal static string SidName(string he, int sid) => null;
    /// <summary>
    /// "X2" writes the address as two upper-case hex digits, so address 0 gives "SA 00" and 249
    /// gives "SA F9".
    /// </summary>
    internal static string Label(int sa) => "SA " + sa.ToString("X2");
}

/// <summary>Module names: the component's model, and the role from the J1939 preferred addresses.</summary>
internal static class ModuleNames
{
    /// <summary>
    /// Indexed by source address, so entry n must be the name of address n. Inserting or removing a
    /// line shifts every later address. Addresses past the list are handled by the switch in Ten,
    /// which names only 248 to 251.
    /// </summary>
    static readonly string[] Preferred =
    [
        "Engine #1", "Engine #2", "Turbocharger", "Transmission #1", "Transmission #2", "Shift console – primary",
        "Shift console – secondary", "Power take-off (main or rear)", "Axle – steering", "Axle – drive #1", "Axle – drive #2",
        "Brakes – system controller", "Brakes – steer axle", "Brakes – drive axle #1", "Brakes – drive axle #2", "Retarder – engine",
        "Retarder – driveline", "Cruise control", "Fuel system", "Steering controller", "Suspension – steer axle",
        "Suspension – drive axle #1", "Suspension – drive axle #2", "Instrument cluster #1", "Trip recorder",
        "Passenger-operator climate control #1", "Alternator / charging system", "Aerodynamic control", "Vehicle navigation",
        "Vehicle security", "Electrical system", "Starter system", "Tractor-trailer bridge #1", "Body controller",
        "Auxiliary valve control", "Hitch control", "Power take-off (front or secondary)", "Off-vehicle gateway",
        "Virtual terminal (in cab)", "Management computer #1", "Cab display #1", "Retarder, exhaust, engine #1",
        "Headway controller", "On-board diagnostic unit", "Retarder, exhaust, engine #2", "Endurance braking system",
        "Hydraulic pump controller", "Suspension – system controller #1", "Pneumatic – system controller",
        "Cab controller – primary", "Cab controller – secondary", "Tire pressure controller", "Ignition control module #1",
        "Ignition control module #2", "Seat control #1", "Lighting – operator controls", "Rear axle steering controller #1",
        "Water pump controller", "Passenger-operator climate control #2", "Transmission display – primary",
        "Transmission display – secondary", "Exhaust emission controller", "Vehicle dynamic stability controller", "Oil sensor",
        "Suspension – system controller #2", "Information system controller #1", "Ramp control", "Clutch / converter unit",
        "Auxiliary heater #1", "Auxiliary heater #2", "Engine valve controller", "Chassis controller #1", "Chassis controller #2",
        "Propulsion battery charger", "Communications unit, cellular", "Communications unit, satellite",
        "Communications unit, radio", "Steering column unit", "Fan drive controller", "Seat control #2", "Parking brake controller",
        "Aftertreatment #1 gas intake", "Aftertreatment #1 gas outlet", "Safety restraint system", "Cab display #2",
        "Diesel particulate filter controller", "Aftertreatment #2 gas intake", "Aftertreatment #2 gas outlet",
        "Safety restraint system #2", "Atmospheric sensor", "Powertrain control module", "Power systems manager",
    ];

    /// <summary>The name of a J1939 preferred source address, or empty.</summary>
    internal static string Ten(int sa) => sa >= 0 && sa < Preferred.Length ? Preferred[sa]
        : sa switch { 248 => "File server / printer", 249 => "Off-board diagnostic tool #1", 250 => "Off-board diagnostic tool #2", 251 => "On-board data logger", _ => "" };

    /// <summary>
    /// A null DisplayName becomes empty text, which BuildCard then drops from the card title.
    /// </summary>
    internal static string ModelName(EcuSummary h) => h.DisplayName ?? "";
    /// <summary>
    /// The role depends only on the address, so an address past the list and outside 248–251 gives
    /// an empty role.
    /// </summary>
    internal static string RoleName(EcuSummary h) => Ten(h.SourceAddress);
}

/// <summary>The fault table of one page: rows and summary.</summary>
internal sealed class FaultTable
{
    public int LocSa, SoDang, SoLuu, SoVv, SoFf;
    public string Tom = "";
    public List<FaultRow> Dong = new List<FaultRow>();
}

/// <summary>One row of the fault table.</summary>
internal sealed class FaultRow
{
    public FaultRecord Loi;
    public OemFault Oem;
    public int Tt, Muc;
    public string Hang, TenHop, VaiTro, MaTra, NoiDung;
    public List<FaultCodeEntry> Uv = new List<FaultCodeEntry>();
    public ExtendedFault Ff;
    public DataAvailability Dm4;
}

/// <summary>The detail of one fault row.</summary>
internal sealed class FaultDetail
{
    public string DongMa, NghiaFmi, MoTa, Nhan, DongHop;
    public int Muc;
}
