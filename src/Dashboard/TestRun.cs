using System.Text.Json;
using App.Caching;
using J1939Frames;

namespace Dashboard;

/// <summary>One step of the guided test: a signal held in a range for some seconds, or clearing the codes.</summary>
internal sealed class Step
{
    public string Vi { get; set; } = "";
    public string En { get; set; } = "";
    public string? Signal { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Seconds { get; set; }
    public bool ClearCodes { get; set; }
    /// <summary>Only in road-test mode.</summary>
    public bool Road { get; set; }
}

/// <summary>The steps of the guided test and the run's time limit.</summary>
internal sealed class StepList
{
    public double GhiGiayToiDa { get; set; } = 600;
    public List<Step> Steps { get; set; } = new List<Step>();
}

/// <summary>The step list shipped beside the program (<c>steps.json</c>), for the drive mode in use.</summary>
internal static class StepStore
{
    const string FileName = "steps.json";

    internal static StepList Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, FileName);
        var list = File.Exists(path) ? JsonSerializer.Deserialize<StepList>(File.ReadAllText(path)) ?? new StepList() : new StepList();
        list.Steps.RemoveAll(s => s.Road && !DriveModeSettings.TestDuong);
        return list;
    }

    /// <summary>Saves the step list used into a finished run's folder.</summary>
    internal static void Append(string folder, StepList steps) =>
        File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(steps, new JsonSerializerOptions { WriteIndented = true }));
}

/// <summary>
/// The guided test over a step list: each step holds its signal in range for its seconds, or clears
/// the codes; a condition broken early starts its count again.
/// </summary>
internal sealed class TestRun
{
    public readonly StepList Steps;
    public readonly List<ProcedureStep> Rows;
    double _tu = -1;
    bool _dangXoa;

    public TestRun(StepList steps)
    {
        Steps = steps;
        Rows = steps.Steps.Select((b, i) => new ProcedureStep
        {
            Index = i, Ten = Formatter.Localize(b.Vi, b.En), GiuGiay = b.Seconds, TrangThai = Text(Alerts.TaskStatus.ChuaToi),
            ChiTiet = b.Signal == null ? "" : b.Signal + " " + b.Min + "–" + b.Max + ", " + b.Seconds + " s",
        }).ToList();
    }

    public int ViTri { get; private set; } = -1;
    public string? ThongBao;
    public bool CanKhoiDongXoa;
    public bool Xong { get; private set; }

    static string Text(Alerts.TaskStatus t) => t switch
    {
        Alerts.TaskStatus.DangLam => Formatter.Localize("Đang làm", "In progress"),
        Alerts.TaskStatus.Dat => Formatter.Localize("Đạt", "Passed"),
        Alerts.TaskStatus.BoQua => Formatter.Localize("Bỏ qua", "Skipped"),
        _ => Formatter.Localize("Chưa tới", "Pending"),
    };

    /// <summary>Starts a step; the message says what to do.</summary>
    public void Begin(int step)
    {
        if (step >= Rows.Count) { Xong = true; ThongBao = Formatter.Localize("Hoàn tất bài thử", "Test complete"); return; }
        ViTri = step;
        _tu = -1;
        var row = Rows[step];
        row.LaHienTai = true;
        row.Trang = Alerts.TaskStatus.DangLam;
        row.TrangThai = Text(row.Trang);
        ThongBao = Formatter.Localize("Bước ", "Step ") + (step + 1) + ": " + row.Ten;
        if (Steps.Steps[step].ClearCodes) { _dangXoa = true; CanKhoiDongXoa = true; }
    }

    /// <summary>Counts the seconds the current step's condition holds; a break starts the count again.</summary>
    public void Advance(double giay, Dictionary<string, double> gt)
    {
        if (Xong || ViTri < 0 || _dangXoa) return;
        var buoc = Steps.Steps[ViTri];
        var row = Rows[ViTri];
        if (buoc.Signal == null || !gt.TryGetValue(buoc.Signal, out double v) || v < buoc.Min || v > buoc.Max)
        {
            _tu = -1;
            row.TichGiay = 0;
            return;
        }
        if (_tu < 0) _tu = giay;
        row.TichGiay = giay - _tu;
        if (row.TichGiay >= buoc.Seconds) Finish(Alerts.TaskStatus.Dat);
    }

    /// <summary>The clearing flow ended: its step passed when the codes were cleared, else it is skipped.</summary>
    public void EndClear(bool cleared)
    {
        if (!_dangXoa) return;
        _dangXoa = false;
        Finish(cleared ? Alerts.TaskStatus.Dat : Alerts.TaskStatus.BoQua);
    }

    void Finish(Alerts.TaskStatus t)
    {
        var row = Rows[ViTri];
        row.Trang = t;
        row.TrangThai = Text(t);
        row.LaHienTai = false;
        Begin(ViTri + 1);
    }
}

/// <summary>Clears the codes for a test step: in a live run through the adapter (DM11); a trial run can't.</summary>
internal static class ClearCodesFlow
{
    internal static void Start(CaptureSession session, TestRun run, IHintView view)
    {
        view.HintEnabled = true;
        bool cleared = !session.ChayThu && session.XoaMa();
        view.HintText = cleared ? Formatter.Localize("Đã gửi lệnh xoá mã lỗi", "Clear-codes request sent")
            : session.ChayThu ? Formatter.Localize("Chạy thử: không xoá được mã lỗi", "Trial run: the codes can't be cleared")
            : Formatter.Localize("Không gửi được lệnh xoá mã lỗi", "The clear-codes request could not be sent");
        view.SetCallback(() => run.EndClear(cleared));
    }
}
