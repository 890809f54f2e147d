namespace J1939Frames;

/// <summary>The engine speed reading and the power state taken from it.</summary>
internal struct EngineReading
{
    public double? Rpm;
    public double? MocMauMs;
    public double? TuoiMauMs;
    public PowerState TrangThai;
}

/// <summary>One picture of the decoded data, as the screens show it.</summary>
internal sealed class Measurement
{
    /// <summary>Latest value of each signal, by signal name.</summary>
    public Dictionary<string, double> Gt = new Dictionary<string, double>();
    /// <summary>Latest values by source address.</summary>
    public Dictionary<int, Dictionary<string, double>> GtHop = new Dictionary<int, Dictionary<string, double>>();
    public List<FaultRecord> DsLoi = new List<FaultRecord>();
    public List<FaultRecord> DsLoiCu = new List<FaultRecord>();
    public List<FaultRecord> DsLoiVv = new List<FaultRecord>();
    public List<ExtendedFault> Ff = new List<ExtendedFault>();
    public List<EcuSummary> Hop = new List<EcuSummary>();
    public List<App.Caching.OemFault> OemFaults = new List<App.Caching.OemFault>();
    public Dictionary<int, string> HangHop = new Dictionary<int, string>();
    public string OemReadStatus;
    public string Vin, SoMay, MaEcm, MaCal, PhienBanPm, HopSo, DauXuong;
    public string CalibrationDescription, CalibrationReadStatus;
    public EngineReading VongQuay;
    public bool GhiMo;
    public double GiayPhien;
    public double MocDuLieuMs;
    public double? MocPhatLaiMs;
    public double GiayKhongKhung;
    public double GiayKhongRpm;
    public int SoLoi;
    public int LoiDoc;
    public Snapshot DuLieuKenh;
}
