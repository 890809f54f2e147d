using J1939Frames;

namespace Dashboard;

/// <summary>One engine-speed bin: power and torque, and whether it has enough samples.</summary>
internal readonly record struct DataPoint(double Rpm, double Kw, double Nm, bool DuMau);

/// <summary>Engine speed and torque samples of a run: each engine speed reading with the latest actual and reference torque.</summary>
internal sealed class ChartSource
{
    readonly List<(double Rpm, double Nm)> _mau = new();
    double? _phanTram, _chuan;

    internal void Add(SignalReading r)
    {
        if (r.Value is not double v) return;
        lock (_mau)
        {
            if (r.SignalName == FrameDecoder.ActualTorque) _phanTram = v;
            else if (r.SignalName == FrameDecoder.ReferenceTorque) _chuan = v;
            else if (r.SignalName == FrameDecoder.EngineSpeed && _phanTram is double p && _chuan is double c && v >= 300)
                _mau.Add((v, Math.Max(0, p) * c / 100));
        }
    }

    internal (List<(double Rpm, double Nm)> Mau, double? Chuan) Copy()
    {
        lock (_mau) return (_mau.ToList(), _chuan);
    }
}

/// <summary>What the power and torque chart draws: 100 rpm bins, the axes and the peak power.</summary>
internal sealed class ChartData
{
    internal const double Bin = 100;
    internal const int DuMau = 3;

    public string? ChuTrong;
    public string[] NhanKw = new string[5], NhanNm = new string[5];
    public List<int> MocRpm = new List<int>();
    public string NhanRpm = "rpm", ChuDinh = "", ChuChan = "";
    public List<DataPoint> Diem = new List<DataPoint>();
    public bool CoDinh;
    public double RpmDinh;
    double _rpmMin, _rpmMax = 1, _kwMax = 1, _nmMax = 1;

    internal static ChartData FromSource(ChartSource? source)
    {
        var (mau, chuan) = source?.Copy() ?? (new List<(double, double)>(), null);
        if (mau.Count == 0) return new ChartData { ChuTrong = Formatter.Localize("Chưa có dữ liệu vòng tua và mô-men", "No engine speed and torque data yet") };
        // Power in kW is torque in Nm × engine speed in rad/s / 1000.
        var diem = mau.GroupBy(m => Math.Floor(m.Rpm / Bin)).OrderBy(g => g.Key).Select(g =>
            new DataPoint((g.Key + 0.5) * Bin, g.Average(m => m.Nm * m.Rpm * Math.PI / 30 / 1000), g.Average(m => m.Nm), g.Count() >= DuMau)).ToList();
        var d = new ChartData
        {
            Diem = diem,
            _rpmMin = Math.Floor(diem[0].Rpm / 500) * 500,
            _rpmMax = Math.Max(Math.Ceiling(diem[^1].Rpm / 500) * 500, Math.Floor(diem[0].Rpm / 500) * 500 + 500),
            _kwMax = Math.Max(50, Math.Ceiling(diem.Max(p => p.Kw) / 50) * 50),
            _nmMax = Math.Max(500, Math.Ceiling(diem.Max(p => p.Nm) / 500) * 500),
            ChuChan = mau.Count + Formatter.Localize(" mẫu · mô-men chuẩn ", " samples · reference torque ") + chuan?.ToString("0") + " Nm",
        };
        for (int k = 0; k <= 4; k++)
        {
            d.NhanKw[k] = (d._kwMax * (4 - k) / 4).ToString("0");
            d.NhanNm[k] = (d._nmMax * (4 - k) / 4).ToString("0");
        }
        for (double r = d._rpmMin; r <= d._rpmMax; r += 500) d.MocRpm.Add((int)r);
        var dinh = diem.Where(p => p.DuMau).OrderByDescending(p => p.Kw).FirstOrDefault();
        d.CoDinh = dinh.DuMau;
        d.RpmDinh = dinh.Rpm;
        d.ChuDinh = d.CoDinh ? Formatter.Localize("Công suất đỉnh ", "Peak power ") + dinh.Kw.ToString("0") + " kW @ " + dinh.Rpm.ToString("0") + " rpm"
            : Formatter.Localize("Chưa đủ mẫu để tìm đỉnh", "Not enough samples for a peak yet");
        return d;
    }

    /// <summary>Engine speed as a fraction of the axis.</summary>
    internal double RpmFraction(double rpm) => (rpm - _rpmMin) / Math.Max(1, _rpmMax - _rpmMin);
    /// <summary>Power as a fraction of the left axis.</summary>
    internal double PowerFraction(double kw) => kw / _kwMax;
    /// <summary>Torque as a fraction of the right axis.</summary>
    internal double TorqueFraction(double nm) => nm / _nmMax;
}
