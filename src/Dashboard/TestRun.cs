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

/// <summary>The guided test over a step list.</summary>
internal sealed class TestRun(StepList steps)
{
    public readonly StepList Steps = steps;
    public int ViTri { get; private set; } = -1;
    public string? ThongBao;
    public bool CanKhoiDongXoa;
    public bool Xong { get; private set; }

    public void Begin(int step) => ViTri = step;

    public void Advance(double giay, Dictionary<string, double> gt) { }
}

internal static class ClearCodesFlow
{
    internal static void Start(CaptureSession session, TestRun run, IHintView view) { }
}
