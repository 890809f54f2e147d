using J1939Frames;

namespace App.Caching;

/// <summary>One entry that a code's lookup finds: code, description, brand, source and lamp.</summary>
internal sealed class y
{
    public string Ma = "", MoTa = "", Hang = "", Nguon = "", Den = "";
    public int Muc;
}

/// <summary>An OEM fault read outside DM1/DM2.</summary>
internal sealed class t
{
    public int Sa, St, Count;
    public string Hang, Ma, MoTa;
    public bool LegacyMx;
}

/// <summary>Fault-code lookups.</summary>
internal static class Z
{
    internal static string A(string hang, int spn) => "";
    internal static string A(int spn, string hang) => null;
    internal static List<y> A(int spn, int fmi, string hang) => new List<y>();
    internal static int A(y v) => v.Muc;
    internal static string B(string hang) => "";
    internal static bool a(string hang) => false;
    internal static string a(int fmi) => fmi.ToString();
    internal static string b(string hang) => "";
    internal static string c(string den) => den;
}

/// <summary>OEM fault status.</summary>
internal static class U
{
    internal static bool a(int st) => st == 0;
    internal static string A(int st) => st.ToString();
}

/// <summary>Source address names.</summary>
internal static class s
{
    internal static string b(int sa) => "";
    internal static string A(string he, int sid) => null;
    internal static string C(int sa) => "SA " + sa.ToString("X2");
}

/// <summary>Module names.</summary>
internal static class @as
{
    internal static string B(EcuSummary h) => h.DisplayName ?? "";
    internal static string a(EcuSummary h) => "";
}

/// <summary>The fault table of one page: rows and summary.</summary>
internal sealed class BK
{
    public int LocSa, SoDang, SoLuu, SoVv, SoFf;
    public string Tom = "";
    public List<BJ> Dong = new List<BJ>();
}

/// <summary>One row of the fault table.</summary>
internal sealed class BJ
{
    public FaultRecord L;
    public t Oem;
    public int Tt, Muc;
    public string Hang, TenHop, VaiTro, MaTra, NoiDung;
    public List<y> Uv = new List<y>();
    public ExtendedFault Ff;
    public DataAvailability Dm4;
}

/// <summary>The detail of one fault row.</summary>
internal sealed class Bk
{
    public string DongMa, NghiaFmi, MoTa, Nhan, DongHop;
    public int Muc;
}
