namespace J1939Frames;

/// <summary>One diagnostic trouble code from DM1 (active) or DM2 (stored).</summary>
internal sealed class FaultRecord
{
    public int Sa;
    public int Spn;
    public int Fmi;
    public int SoLan;
    public bool LaSid;
    public bool La1587;

    /// <summary>Source, SPN and FMI: the key that ties a code to its freeze frame.</summary>
    public string Khoa => Sa + ":" + Spn + ":" + Fmi;
    public string NhanSo => Spn.ToString();
    public string NhanSoLan => SoLan.ToString();
}

/// <summary>A DM4 freeze frame for one code.</summary>
internal sealed class ExtendedFault
{
    public int Sa, Spn, Fmi, SoLan, CheDoMomen;
    public bool CoVongQuay, CoTai, CoNhietNuoc, CoTocDo, CoTangAp;
    public double VongQuay, Tai, NhietNuoc, TocDo, TangAp;

    public string Khoa => Sa + ":" + Spn + ":" + Fmi;
}
