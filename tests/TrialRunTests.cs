/*
 * Plays the sample folder as trial runs, either through the main window or on a bare
 * CaptureSession. The tests check what the window shows during a run, how fast the replay clock
 * advances, and how a run ends: by the stop button, by closing the window, or by its time limit.
 * Window tests poll with Pump.Until because the run reports back to the window asynchronously. The
 * finished folder is then opened with ReplayFolder to confirm it can be replayed, and is made
 * unreadable to confirm it then cannot.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;
using Resources;
using Xunit;

namespace Mirovia.Tests;

public class TrialRunTests
{
    [AvaloniaFact]
    public void TrialRun_ShowsHomeAndVehicle_ThenEndsAndWritesItsFolder()
    {
        string root = Pump.NewFolder();
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + root, "-KeyNumericSetting:40");
        // Waits for a sample with SoLoi 2 and a positive rpm before checking the header chip, the
        // vehicle details and the fault tab text.
        Assert.True(Pump.Until(() => w.Phien.CurrentSample?.SoLoi == 2 && w.Phien.CurrentSample.VongQuay.Rpm > 0));
        Assert.Equal(StringTable.TagHomeScreen(), w.TenManHien);
        Assert.Contains(StringTable.GetString3217(), w.FindControl<TextBlock>("ChipChu")!.Text);
        Assert.Contains("1XKYD49X0KJ123456", w.FindControl<TextBlock>("XeChiTiet")!.Text);
        Assert.Contains("6" + StringTable.GetString3178(), w.FindControl<TextBlock>("XeChiTiet")!.Text);
        Assert.Contains(StringTable.GetString251() + "2", w.FindControl<TextBlock>("TabLoi")!.Text);

        Assert.True(Pump.Until(() => w.Phien.Result != null));
        // Result can be set before the switch to the update tab, so the switch gets its own short
        // wait before it is asserted.
        Pump.Until(() => w.TenManHien == StringTable.TagUpdateScreen(), 2);
        Assert.Equal(StringTable.TagUpdateScreen(), w.TenManHien);
        Assert.StartsWith(StringTable.SessionFinished(), w.Phien.TrangThai);
        // The run leaves exactly one folder under root; it must hold the frame log, the marker
        // file, the ZH file and events.csv.
        string folder = Assert.Single(Directory.GetDirectories(root));
        Assert.Equal(folder, w.Phien.Result!.ThuMuc);
        foreach (var file in new[] { StringTable.GetString87(), StringTable.DataMarkerFile(), StringTable.ZH(), "events.csv" })
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        w.Close();
    }

    [AvaloniaFact]
    public void Speed_PlaysTheRecordingThatManyTimesAsFast()
    {
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:4");
        Assert.True(Pump.Until(() => w.Phien.ActiveSession!.MocPhatLaiMs > 0));
        double start = w.Phien.ActiveSession!.MocPhatLaiMs;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Thread.Sleep(1500);
        // Over 1.5 s of wall time, MocPhatLaiMs must advance 2.5 to 4.5 times as fast as the clock
        // with a setting of 4.
        double rate = (w.Phien.ActiveSession.MocPhatLaiMs - start) / clock.Elapsed.TotalMilliseconds;
        Assert.InRange(rate, 2.5, 4.5);
        w.Phien.Halt();
        w.Close();
    }

    [AvaloniaFact]
    public void StopButton_AsksThenHalts_AndTheStartTabShows()
    {
        var opened = new List<Window>();
        using var sub = Window.WindowOpenedEvent.AddClassHandler<Window>((x, _) => opened.Add(x));
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:2");
        var stop = w.FindControl<Button>("NutNgat")!;
        Assert.True(Pump.Until(() => w.Phien.IsConnected));
        Assert.True(stop.IsVisible);
        stop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click only opens a confirmation window, and the run keeps going until its default
        // button is pressed.
        Assert.True(Pump.Until(() => opened.Count > 0));
        Assert.True(w.Phien.ActiveSession!.DangChay);
        var ok = opened.Last().GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault);
        ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Pump.Until(() => w.Phien.Result != null));
        Pump.Until(() => w.TenManHien == StringTable.TagStartScreen(), 2);
        // A confirmed stop sets NgatTay, returns the window to the start tab and hides the stop
        // button.
        Assert.True(w.Phien.NgatTay);
        Assert.Equal(StringTable.TagStartScreen(), w.TenManHien);
        Assert.False(stop.IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void ClosingDuringARun_StopsTheRunFirst_ThenCloses()
    {
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:2");
        Assert.True(Pump.Until(() => w.Phien.IsConnected));
        var run = w.Phien.ActiveSession!;
        w.Close();
        // Closing during a run is deferred: the window stays visible with DangDong set until the
        // run has stopped, and only then hides.
        Assert.True(w.IsVisible);
        Assert.True(w.Phien.DangDong);
        Assert.True(Pump.Until(() => !w.IsVisible));
        Assert.False(run.DangChay);
    }

    [Fact]
    public void FinishedRun_IsReadBackAsAReplayableSession()
    {
        string root = Pump.NewFolder();
        var run = new CaptureSession { GocKetQua = root };
        SessionResult? result = null;
        // The result is captured through the PhienXong callback.
        run.PhienXong = r => result = r;
        run.StartFolderReplay(Pump.SampleFolder, 100);
        Assert.True(run.WaitForExit(20000));
        var folder = ReplayFolder.Open(result!.ThuMuc, Pump.SampleFolder, CancellationToken.None);
        Assert.Equal("1XKYD49X0KJ123456", folder.Vin);
        Assert.Equal(ReplayFolder.FrameStatus.Available, folder.Frames);
        Assert.True(folder.CanReplay);
        Assert.Equal(result.BienBan, folder.Report);
        // Rewriting the frame log as its header plus 200 lines that are not frames marks the
        // frames Unreadable, and CanReplay becomes false.
        File.WriteAllLines(Path.Combine(result.ThuMuc, StringTable.GetString87()), new[] { LogHub.FrameLogReader.Header }.Concat(Enumerable.Repeat("not a frame", 200)));
        folder = ReplayFolder.Open(result.ThuMuc, Pump.SampleFolder, CancellationToken.None);
        Assert.Equal(ReplayFolder.FrameStatus.Unreadable, folder.Frames);
        Assert.False(folder.CanReplay);
    }

    [Fact]
    public void TrialRun_EndsAtItsTimeLimit()
    {
        // A GhiGiayToiDa of 30 ends the run with the time-limit note, and the replay clock stops
        // between 29000 and 30000 ms.
        var run = new CaptureSession { GocKetQua = Pump.NewFolder(), GhiGiayToiDa = 30 };
        SessionResult? result = null;
        run.PhienXong = r => result = r;
        run.StartFolderReplay(Pump.SampleFolder, 100);
        Assert.True(run.WaitForExit(20000));
        Assert.Equal(Formatter.Localize("đủ thời gian", "time limit reached"), result!.GhiChuGui);
        Assert.InRange(run.MocPhatLaiMs, 29000, 30000);
    }
}
