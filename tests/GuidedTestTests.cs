/*
 * Tests for the guided test tab and the step engine behind it. The window tests open the main
 * window on a replay of the sample folder, select the test screen and read its private controls by
 * reflection. The plain tests drive TestRun directly: Begin starts it, and each Advance call
 * passes a time in seconds and a dictionary of signal values. Steps and Hold build step lists
 * whose hold steps watch engine speed. The chart tests feed readings into a ChartSource and check
 * the binned power curve that ChartData builds from it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Alerts;
using App.Caching;
using Dashboard;
using J1939Frames;
using Mirovia.Preview;
using Resources;
using Xunit;
using static Mirovia.Tests.ReplayTests;

namespace Mirovia.Tests;

public class GuidedTestTests
{
    static StepList Steps(params Step[] steps) => new StepList { Steps = steps.ToList() };

    /// <summary>
    /// A hold step passes once engine speed stays within min..max for the given seconds; a reading
    /// outside the range restarts the count, as the condition test traces.
    /// </summary>
    static Step Hold(double min, double max, double seconds) => new Step { Vi = "giữ", En = "hold", Signal = FrameDecoder.EngineSpeed, Min = min, Max = max, Seconds = seconds };

    static Dictionary<string, double> Rpm(double v) => new() { [FrameDecoder.EngineSpeed] = v };

    [AvaloniaFact]
    public void TestTab_RunsTheStepsOfATrialRun_LogsThem_AndStopsTwoSecondsAfterTheLast()
    {
        // Drive mode is a static setting shared by every test, so it is set to off before the
        // window opens.
        DriveModeSettings.Apply(false);
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:10");
        w.SelectTab(StringTable.TagTestScreen());
        var view = (TestStepView)w.ManHien!;
        var run = w.Phien.Analyzer;
        Assert.Equal(4, run.Rows.Count);
        // The replay runs on the UI loop, so the test pumps until the first step has passed and
        // the position has moved past it.
        Assert.True(Pump.Until(() => run.Rows[0].Trang == Alerts.TaskStatus.Dat && run.ViTri >= 1));
        var grid = Field<Grid>(view, "_buoc");
        // Row 0, column 2 is the first step's timing cell; its text ends with the five seconds
        // that step requires.
        Assert.EndsWith(" / 5 s", grid.Children.OfType<TextBlock>().Single(t => Grid.GetRow(t) == 0 && Grid.GetColumn(t) == 2).Text);
        Assert.Equal("▶", grid.Children.OfType<TextBlock>().Single(t => Grid.GetRow(t) == run.ViTri && Grid.GetColumn(t) == 0).Text);
        Assert.True(Pump.Until(() => run.Xong));
        // In this trial run the third step ends skipped while the other three pass.
        Assert.Equal(new[] { Alerts.TaskStatus.Dat, Alerts.TaskStatus.Dat, Alerts.TaskStatus.BoQua, Alerts.TaskStatus.Dat }, run.Rows.Select(r => r.Trang));
        Assert.Contains(LogHub.Lines(), l => l.EndsWith(StringTable.MapOpened() + Formatter.Localize("Bước ", "Step ") + "4: " + run.Rows[3].Ten));
        // Session seconds when the steps finished; the session must set its done flag two to ten
        // seconds after this.
        double xong = w.Phien.Giay;
        Assert.True(Pump.Until(() => Field<bool>(w.Phien, "_xongTest")));
        Assert.InRange(w.Phien.Giay - xong, 2, 10);
        w.Phien.Halt();
        w.Close();
    }

    [AvaloniaFact]
    public void DriveModeSwitch_IsRefusedDuringARun_AndOtherwiseRebuildsTheTabsForTheMode()
    {
        DriveModeSettings.Apply(false);
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:2");
        w.SelectTab(StringTable.TagTestScreen());
        var view = (TestStepView)w.ManHien!;
        var cheDo = Field<ToggleSwitch>(view, "_cheDo");
        Panel? knob = null;
        // The knob panel only has a width once the switch's template is applied and laid out, so
        // the test waits for it before toggling.
        Assert.True(Pump.Until(() => (knob = cheDo.GetVisualDescendants().OfType<Panel>().FirstOrDefault(p => p.Name == "PART_MovingKnobs")) is { Bounds.Width: > 0 }));
        // Turning the switch on during a running session is refused: the setting stays off and the
        // same view stays shown.
        cheDo.IsChecked = true;
        Assert.False(DriveModeSettings.TestDuong);
        Assert.Same(view, w.ManHien);
        // The switch shows the kept mode, its knob included, once its move has run.
        Pump.Until(() => false, 0.5);
        Assert.Equal((false, 0d), (cheDo.IsChecked, Canvas.GetLeft(knob!)));
        w.Phien.Halt();
        // Halt stops the session asynchronously, so the switch is tried again only once the
        // session no longer runs.
        Assert.True(Pump.Until(() => !w.Phien.ActiveSession!.DangChay));
        w.SelectTab(StringTable.TagTestScreen());
        view = (TestStepView)w.ManHien!;
        Field<ToggleSwitch>(view, "_cheDo").IsChecked = true;
        Assert.True(DriveModeSettings.TestDuong);
        // With no run active the change is kept, and the tab is rebuilt as a new view whose run
        // has five rows instead of four.
        var rebuilt = Assert.IsType<TestStepView>(w.ManHien);
        Assert.NotSame(view, rebuilt);
        Assert.Equal(5, Field<TestRun>(rebuilt, "_run").Rows.Count);
        DriveModeSettings.Apply(false);
        w.Close();
    }

    [Fact]
    public void ClearStep_InATrialRun_SaysCodesCantBeCleared_AndTheTestGoesOn()
    {
        var run = new TestRun(Steps(new Step { Vi = "xoá", En = "clear", ClearCodes = true }, Hold(0, 100, 1)));
        run.Begin(0);
        Assert.True(run.CanKhoiDongXoa);
        var trial = new CaptureSession { GocKetQua = Pump.NewFolder() };
        trial.StartFolderReplay(Pump.SampleFolder, 1);
        var view = new HintView();
        ClearCodesFlow.Start(trial, run, view);
        trial.Ngat();
        Assert.Equal(Formatter.Localize("Chạy thử: không xoá được mã lỗi", "Trial run: the codes can't be cleared"), view.Text);
        // Readings do not move past a clear step; at 50 rpm the position stays at 0.
        run.Advance(0, Rpm(50));
        Assert.Equal(0, run.ViTri);
        // Invoking the callback that the flow gave the hint view marks the clear step skipped and
        // moves on to the hold step.
        view.Callback!();
        Assert.Equal(Alerts.TaskStatus.BoQua, run.Rows[0].Trang);
        Assert.Equal(1, run.ViTri);
    }

    /// <summary>
    /// Hint view double that keeps the last hint text and the registered callback, ignores the
    /// other calls and reports level 0.
    /// </summary>
    sealed class HintView : IHintView
    {
        public string? Text;
        public Action? Callback;
        public bool HintEnabled { set { } }
        public string HintText { set => Text = value; }
        public double GetLevel() => 0;
        public void SetCallback(Action callback) => Callback = callback;
        public void Refresh() { }
    }

    [Fact]
    public void Condition_BrokenBeforeItsSeconds_StartsTheCountAgain()
    {
        var run = new TestRun(Steps(Hold(500, 900, 5), Hold(1400, 1900, 2)));
        run.Begin(0);
        // For the 500–900 rpm, 5 s hold, the count starts at t=10 and reaches 3 s at t=13; the
        // 1200 rpm reading at t=14 then sets it back to 0.
        run.Advance(10, Rpm(650));
        run.Advance(13, Rpm(700));
        Assert.Equal(3, run.Rows[0].TichGiay);
        run.Advance(14, Rpm(1200));
        Assert.Equal(0, run.Rows[0].TichGiay);
        // Counting restarts at t=15, so t=19 gives only 4 s and t=20 gives 5 s, when the step
        // passes.
        run.Advance(15, Rpm(650));
        run.Advance(19, Rpm(650));
        Assert.Equal(0, run.ViTri);
        run.Advance(20, Rpm(650));
        Assert.Equal((Alerts.TaskStatus.Dat, 1), (run.Rows[0].Trang, run.ViTri));
        // This reading set has no engine speed; the second hold then counts from 22 to 24 and
        // finishes the run with no row left current.
        run.Advance(21, new Dictionary<string, double>());
        run.Advance(22, Rpm(1500));
        run.Advance(24, Rpm(1500));
        Assert.True(run.Xong);
        Assert.False(run.Rows[1].LaHienTai);
    }

    [AvaloniaFact]
    public void Chart_ShowsTheEmptyText_ThenFillsFromTheRun_AndMarksThePeak()
    {
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:20");
        w.SelectTab(StringTable.TagTestScreen());
        var chart = Field<ScatterChart>(w.ManHien!, "_chart");
        Assert.NotNull(chart.Data.ChuTrong);
        Assert.True(Pump.Until(() => w.Phien.Result != null));
        Pump.Until(() => false, 0.3);
        w.SelectTab(StringTable.TagTestScreen());
        var data = Field<ScatterChart>(w.ManHien!, "_chart").Data;
        Assert.Null(data.ChuTrong);
        Assert.True(data.CoDinh);
        Assert.Equal(data.Diem.Where(p => p.DuMau).MaxBy(p => p.Kw).Rpm, data.RpmDinh);
        Assert.InRange(data.RpmDinh, 1800, 1900);
        w.Close();
    }

    [Fact]
    public void ChartBins_AverageEach100Rpm_AndThePeakNeedsEnoughSamples()
    {
        var source = new ChartSource();
        var id = new EcuIdentity("s", "p", 1, 0);
        void Add(string name, double v) => source.Add(new SignalReading(id, 0, 0, name, "", 0, v));
        Add(FrameDecoder.ReferenceTorque, 2000);
        Add(FrameDecoder.ActualTorque, 50);
        // The 1010, 1050 and 1090 rpm readings fall in the 1000 bin and average 1050; the 250 rpm
        // reading adds no point, as the count of two shows.
        foreach (var rpm in new[] { 1010.0, 1050, 1090, 250 }) Add(FrameDecoder.EngineSpeed, rpm);
        Add(FrameDecoder.ActualTorque, 100);
        Add(FrameDecoder.EngineSpeed, 1980);
        var d = ChartData.FromSource(source);
        Assert.Equal(2, d.Diem.Count);
        // 1000 Nm is 50 percent of the 2000 reference torque; power is Nm × rpm × π/30 / 1000, so
        // about 110 kW at 1050 rpm.
        Assert.Equal((1050, 1000, true), (d.Diem[0].Rpm, d.Diem[0].Nm, d.Diem[0].DuMau));
        Assert.Equal(1000 * 1050 * Math.PI / 30 / 1000, d.Diem[0].Kw, 6);
        Assert.False(d.Diem[1].DuMau);
        // The 1980 rpm point has more power but only one sample, so the peak stays at 1050.
        Assert.Equal(1050, d.RpmDinh);
        Assert.Equal(new[] { 1000, 1500, 2000 }, d.MocRpm);
        // Ticks run every 500 rpm from 1000 to 2000, so 1500 sits halfway along the axis.
        Assert.Equal(0.5, d.RpmFraction(1500));
    }
}
