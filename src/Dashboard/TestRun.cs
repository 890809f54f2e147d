using App.Caching;
using J1939Frames;

namespace Dashboard;

/// <summary>The steps of the guided test and the run's time limit.</summary>
internal sealed class StepList
{
    public double GhiGiayToiDa = 600;
}

internal static class StepStore
{
    internal static StepList Load() => new StepList();

    internal static void Append(string folder, StepList steps) { }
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
