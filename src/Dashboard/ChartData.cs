namespace Dashboard;

/// <summary>One engine-speed bin: power and torque, and whether it has enough samples.</summary>
internal readonly record struct DataPoint(double Rpm, double Kw, double Nm, bool DuMau);

/// <summary>Engine speed and torque samples of a run.</summary>
internal sealed class ChartSource
{
}

/// <summary>What the power and torque chart draws.</summary>
internal sealed class ChartData
{
    public string? ChuTrong;
    public string[] NhanKw = new string[5], NhanNm = new string[5];
    public List<int> MocRpm = new List<int>();
    public string NhanRpm = "", ChuDinh = "", ChuChan = "";
    public List<DataPoint> Diem = new List<DataPoint>();
    public bool CoDinh;
    public double RpmDinh;
    double _rpmMin, _rpmMax = 1, _kwMax = 1, _nmMax = 1;

    internal static ChartData A(ChartSource? source) =>
        new ChartData { ChuTrong = J1939Frames.Formatter.A("Chưa có dữ liệu vòng tua và mô-men", "No engine speed and torque data yet") };

    /// <summary>Engine speed as a fraction of the axis.</summary>
    internal double A(double rpm) => (rpm - _rpmMin) / Math.Max(1, _rpmMax - _rpmMin);
    /// <summary>Power as a fraction of the left axis.</summary>
    internal double a(double kw) => kw / _kwMax;
    /// <summary>Torque as a fraction of the right axis.</summary>
    internal double B(double nm) => nm / _nmMax;
}
