/*
 * Tests replay controls, the signal monitor and the cab-power evidence check. The window tests
 * open a copy of the sample folder or a replay started at launch, read private controls through
 * Field, and drive them with raised clicks or set properties while Pump advances the UI loop.
 * Values read at fixed positions come from the sample data.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dashboard;
using J1939Frames;
using Resources;
using Xunit;

namespace Mirovia.Tests;

public class ReplayTests
{
    /// <summary>
    /// Reads a private instance field by name; a missing name makes the lookup null and throws.
    /// </summary>
    internal static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static double Rpm(Mirovia.Preview.MainWindow w) => w.Phien.CurrentSample!.Gt[FrameDecoder.EngineSpeed];

    /// <summary>A copy of the sample folder with a session.log beside its events.csv.</summary>
    static string ReplayFolder()
    {
        string folder = Pump.NewFolder();
        foreach (var f in Directory.GetFiles(Pump.SampleFolder)) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
        // The log adds a node header line and one timed value change beside the copied files.
        File.WriteAllText(Path.Combine(folder, "session.log"), "# node 0x00 engine; z=1\n30.5 Value changed: f=0x0F004#1\n");
        return folder;
    }

    [AvaloniaFact]
    public void Replay_PausesPlaysSeeksListsEvents_AndStops()
    {
        var opened = new List<Window>();
        // Collects every window opened, so the timeline window can be found after its button is
        // clicked.
        using var sub = Window.WindowOpenedEvent.AddClassHandler<Window>((x, _) => opened.Add(x));
        var w = MainWindowTests.Open();
        w.OpenReplay(ReplayFolder(), 10);
        var bar = (ReplayBar)w.FindControl<ContentControl>("HangReplay")!.Content!;
        Assert.True(Pump.Until(() => bar.IsVisible && w.Phien.ReplayHien is { Loading: false, PositionMs: > 2000 }));
        Assert.Equal(StringTable.TagHomeScreen(), w.TenManHien);
        var replay = w.Phien.ActiveSession!.Replay!;

        // The replay starts playing, so the first play click pauses it.
        Click(Field<Button>(bar, "_play"));
        Assert.True(replay.Paused);
        // Speed choice 6 maps to 20x.
        Field<ComboBox>(bar, "_speed").SelectedIndex = 6;
        Assert.Equal(20, replay.Speed);

        var slider = Field<Slider>(bar, "_position");
        slider.Value = 50000;
        Assert.True(Pump.Until(() => !replay.Seeking && w.Phien.CurrentSample?.MocPhatLaiMs == 50000));
        Assert.Equal(1600, Rpm(w));
        Assert.Equal(2, w.Phien.CurrentSample!.SoLoi);
        slider.Value = 100000;
        Assert.True(Pump.Until(() => !replay.Seeking && w.Phien.CurrentSample?.MocPhatLaiMs == 100000));
        Assert.Equal(650, Rpm(w));
        Assert.Equal(1, w.Phien.CurrentSample!.SoLoi);
        // Seeking back to 50000 after 100000 must restore the earlier speed and fault count, not
        // keep the later state.
        slider.Value = 50000;
        Assert.True(Pump.Until(() => !replay.Seeking && w.Phien.CurrentSample?.MocPhatLaiMs == 50000));
        Assert.Equal(1600, Rpm(w));
        Assert.Equal(2, w.Phien.CurrentSample!.SoLoi);

        Click(Field<Button>(bar, "_timeline"));
        Assert.True(Pump.Until(() => opened.Count > 1));
        var list = opened.Last().GetLogicalDescendants().OfType<ListBox>().Single();
        var entries = list.Items.Cast<TraceEntry>().ToList();
        // Timeline entries in order, with the first SPN entry selected when the window opens.
        Assert.Equal(new[] { "Lỗi", "Lỗi", "SPN", "Mã lỗi hết" }, entries.Select(e => e.Kind));
        Assert.Equal("SPN", ((TraceEntry)list.SelectedItem!).Kind);
        list.SelectedItem = entries.Single(e => e.Kind == "Mã lỗi hết");
        // The default button seeks to the selected entry's time, which is 80025 ms for this entry.
        Click(opened.Last().GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
        Assert.True(Pump.Until(() => !replay.Seeking && w.Phien.CurrentSample?.MocPhatLaiMs == 80025));

        Click(Field<Button>(bar, "_play"));
        Assert.False(replay.Paused);
        Assert.True(Pump.Until(() => w.Phien.CurrentSample!.MocPhatLaiMs > 81000));

        Click(Field<Button>(bar, "_stop"));
        Assert.True(Pump.Until(() => w.TenManHien == StringTable.TagStartScreen() && !bar.IsVisible));
        w.Close();
    }

    [AvaloniaFact]
    public void SignalMonitor_ListsSearchesPinsUpToSixAndUnpins()
    {
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:4");
        // Waits until the sample has six sources and a running engine before opening the monitor.
        Assert.True(Pump.Until(() => w.Phien.CurrentSample?.Hop.Count == 6 && w.Phien.CurrentSample.VongQuay.Rpm > 0));
        w.SelectTab(StringTable.TagDashboardScreen());
        var dash = (DashboardView)w.ManHien!;
        Click(Field<Button>(dash, "_monitorButton"));
        var view = Field<SignalDashboardView>(dash, "_monitor");
        var sources = Field<ComboBox>(view, "_sources");
        var signals = Field<ComboBox>(view, "_signals");
        Assert.True(Pump.Until(() => sources.ItemCount == 7));

        var search = Field<TextBox>(view, "_search");
        search.Text = "engine speed";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Searching for engine speed leaves one signal, and it is selected.
        var only = Assert.Single(signals.Items.Cast<SignalDashboardView.SignalOption>());
        Assert.Equal(FrameDecoder.EngineSpeed, only.Key.Signal);
        Assert.Equal(0, signals.SelectedIndex);
        var pin = Field<Button>(view, "_pin");
        Click(pin);
        Assert.Single(w.Phien.Monitor.GetSeriesKeys());

        var preset = Field<ComboBox>(view, "_preset");
        search.Text = "";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        int all = signals.ItemCount;
        preset.SelectedIndex = 1;
        // Preset 1 narrows the list; preset 0 shows all signals again.
        Assert.True(signals.ItemCount < all);
        preset.SelectedIndex = 0;

        // Pins the first signal each pass until the pin button turns off; six series is the limit.
        while (pin.IsEnabled || signals.SelectedIndex < 0 && w.Phien.Monitor.GetSeriesKeys().Length < 6)
        {
            signals.SelectedIndex = 0;
            Click(pin);
        }
        Assert.Equal(6, w.Phien.Monitor.GetSeriesKeys().Length);
        Assert.False(pin.IsEnabled);
        var watch = Field<StackPanel>(view, "_watch");
        Assert.True(Pump.Until(() => watch.Children.Count == 6));
        var chart = Field<App.Caching.TimeBandChart>(view, "_chart");
        Assert.True(chart.Height > 0);
        // Newest sample time across all chart bands; it must grow, which shows the chart keeps
        // updating.
        double Latest() => Field<SeriesSnapshot[][]>(chart, "_bands").SelectMany(b => b).Max(x => x.Latest.ThoiDiemMs);
        double first = Latest();
        Assert.True(Pump.Until(() => Latest() > first));
        // Finds the watch row whose title starts with engine speed; its only button unpins that
        // series.
        var row = watch.Children.OfType<Border>().First(r => ((TextBlock)((StackPanel)((Grid)r.Child!).Children[0]).Children[0]).Text!.StartsWith(FrameDecoder.EngineSpeed));
        Click(((Grid)row.Child!).Children.OfType<Button>().Single());
        Assert.Equal(5, w.Phien.Monitor.GetSeriesKeys().Length);
        Assert.DoesNotContain(w.Phien.Monitor.GetSeriesKeys(), k => k.Signal == FrameDecoder.EngineSpeed);
        w.Phien.Halt();
        w.Close();
    }

    [Fact]
    public void CabinEvidence_ClassifiesTheNewestReadingAtThePlayhead()
    {
        var cecu = new EcuIdentity("s", StringTable.GetString153(), 1, 49, 7, "PACCR*CECU3-NAMUX3*rev2");
        var readings = new[] { 1000d, 9000d, 12000d }.Select(t => new SignalReading(cecu, 65271, 168, "v", "V", t, 27.5)).ToList();
        var result = App.Caching.EvidenceCapture.Evaluate(new Snapshot("s", 12000, [cecu], readings),
            new Alerts.VehicleProfile { Hang = "Belsanex", Model = "Mirovia_Technician", Nam = "2019" }, App.Caching.ControlFunction.CabPower, 10000);
        // With 10000 as the last argument, the 9000 ms reading is the newest not later than 10000,
        // so it is chosen over the 12000 one and the row counts as having a sample.
        Assert.Equal((App.Caching.ReadingValidity.CoMau, 9000d), (result.Dong[0].TrangThai, result.Dong[0].Mau!.Value.ThoiDiemMs));
    }
}
