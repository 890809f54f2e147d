/*
 * Tests the live path against a stub RP1210 library. The stub is configured through environment
 * variables with the sample's frames, a playback speed, a starting timestamp and a failure time,
 * and it writes every message it is sent to a file. The window tests press the live button and
 * follow connection, requests, recording and replay, while the plain tests cover message parsing,
 * timestamp wrap, request scheduling and the recorder's end rules.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Alerts;
using App.Caching;
using Dashboard;
using J1939Frames;
using Mirovia.Preview;
using Resources;
using Xunit;
using static Mirovia.Tests.ReplayTests;

namespace Mirovia.Tests;

public class LiveTests
{
    /// <summary>
    /// The stub reads its settings from the native environment, so they are set through libc's
    /// setenv rather than only in the managed copy.
    /// </summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>The stand-in library, built beside its source before the tests.</summary>
    static string Library()
    {
        // Walks up from the test output folder until the built stub library is found; if it is
        // never found, the parent becomes null and the loop throws.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "stubs", "rp1210", "librp1210.so"))) d = d.Parent;
        return Path.Combine(d.FullName, "stubs", "rp1210", "librp1210.so");
    }

    /// <summary>Points the stand-in at the first seconds of the sample; returns the file it writes what it is sent to.</summary>
    static string Adapter(double seconds, double speed, double t0 = 0, double failAt = -1)
    {
        string dir = Pump.NewFolder(), log = Path.Combine(dir, "frames.csv"), sent = Path.Combine(dir, "sent.txt");
        // Keeps the header line and every frame whose first column, in milliseconds, is at or
        // before the cut-off; 30 seconds keeps rows up to 30000.
        File.WriteAllLines(log, File.ReadLines(Path.Combine(Pump.SampleFolder, StringTable.GetString87()))
            .Where((l, i) => i == 0 || double.Parse(l.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture) <= seconds * 1000));
        setenv("RP1210_STUB_FRAMES", log, 1);
        setenv("RP1210_STUB_SENT", sent, 1);
        setenv("RP1210_STUB_SPEED", speed.ToString(System.Globalization.CultureInfo.InvariantCulture), 1);
        // T0 is the stub's first timestamp; the first live test starts it 5000 ms before the
        // 32-bit wrap at 4294967296 so that the clock wraps during the run.
        setenv("RP1210_STUB_T0", t0.ToString(System.Globalization.CultureInfo.InvariantCulture), 1);
        // -1 is the default; the read-failure test passes 3000.
        setenv("RP1210_STUB_FAIL_AT", failAt.ToString(System.Globalization.CultureInfo.InvariantCulture), 1);
        return sent;
    }

    static MainWindow Live(string root)
    {
        var w = MainWindowTests.Open("-vendor:" + Library(), "-SessionFolderKey:" + root);
        ((WrapPanel)((StackPanel)((RefreshableScreen)w.ManHien!).Content!).Children[2]).Children[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return w;
    }

    [AvaloniaFact]
    public void LiveButton_Connects_DataFlows_RequestsGoOut_TimeWraps_AndTheRunIsWrittenAndReplays()
    {
        string sent = Adapter(30, 10, 4294967296 - 5000);
        string root = Pump.NewFolder();
        var w = Live(root);
        Assert.True(Pump.Until(() => w.Phien.IsConnected));
        Assert.False(w.Phien.ActiveSession!.ChayThu);
        Assert.Equal(StringTable.TagHomeScreen(), w.TenManHien);
        // Data time must get past 20000 ms, which is later than the wrap five seconds in, so time
        // keeps going forward across it.
        Assert.True(Pump.Until(() => w.Phien.CurrentSample?.MocDuLieuMs > 20000));
        Assert.True(w.Phien.CurrentSample!.VongQuay.Rpm > 0);
        Assert.True(Pump.Until(() => File.Exists(sent) && File.ReadAllLines(sent).Length >= 2));
        var requests = File.ReadAllLines(sent).Select(l => l.Split(',')[1]).ToList();
        // Each sent line's second field is the hex message from the type-and-address byte onward,
        // in the layout the parse test checks: a PGN 59904 request from F9 to FF whose data D5 FD
        // 00 names PGN 64981.
        Assert.Equal("00EA0006F9FFD5FD00", requests[0]);
        Assert.Equal("00EA0006F9FF6EFD00", requests[1]);
        w.Phien.Halt();
        Assert.True(Pump.Until(() => w.Phien.Result != null));
        var folder = ReplayFolder.Open(w.Phien.Result!.ThuMuc, null!, CancellationToken.None);
        Assert.Equal("1XKYD49X0KJ123456", folder.Vin);
        Assert.True(folder.CanReplay);
        w.OpenReplay(folder.Folder, 10);
        Assert.True(Pump.Until(() => w.Phien.ReplayHien is { Loading: false, DurationMs: > 20000 }));
        w.Close();
    }

    [AvaloniaFact]
    public void ReadFailure_FailsTheRunWithItsMessage_AndCountsAnError()
    {
        // The stub fails its reads at 3000, so the run ends with an error soon after it connects.
        Adapter(30, 10, 0, 3000);
        var w = Live(Pump.NewFolder());
        Assert.True(Pump.Until(() => w.Phien.IsConnected));
        Assert.True(Pump.Until(() => !w.Phien.ActiveSession!.DangChay));
        // The wait result is not checked; the next asserts require exactly one counted error and
        // the adapter's message with its code.
        Pump.Until(() => w.Phien.ErrorCount > 0, 2);
        Assert.Equal(StringTable.ConnectionFailed() + "Adapter not responding (142)", w.Phien.TrangThai);
        Assert.Equal(1, w.Phien.ErrorCount);
        Assert.True(w.Phien.ActiveSession!.AdapterReadFailed);
        Assert.Equal(StringTable.TagStartScreen(), w.TenManHien);
        w.Close();
    }

    [Fact]
    public void LiveRun_EndsAtItsTimeLimit_AndClearingCodesSendsDm11()
    {
        string sent = Adapter(30, 20);
        // GhiGiayToiDa of 8 ends the run by itself, so the playback position must land between
        // 7000 and 8000 ms.
        var run = new CaptureSession { GocKetQua = Pump.NewFolder(), GhiGiayToiDa = 8 };
        SessionResult? result = null;
        run.PhienXong = r => result = r;
        run.ConnectLive(new VendorRecord { Name = "stub", LibraryPath = Library() }, -1, null);
        // No UI thread runs here, so the test spins until more than a second has played before it
        // clears codes.
        Assert.True(SpinWait.SpinUntil(() => run.MocPhatLaiMs > 1000, 10000));
        Assert.True(run.XoaMa());
        Assert.True(run.WaitForExit(10000));
        Assert.Equal(Formatter.Localize("đủ thời gian", "time limit reached"), result!.GhiChuGui);
        Assert.InRange(run.MocPhatLaiMs, 7000, 8000);
        // The data bytes D3 FE 00 name PGN 65235 in little-endian order.
        Assert.Contains(File.ReadAllLines(sent), l => l.EndsWith(",00EA0006F9FFD3FE00"));
    }

    [AvaloniaFact]
    public void EngineRun_IsRecordedMarkedSavedRetriedAndExported_DuringALiveRun()
    {
        Adapter(60, 5);
        string root = Pump.NewFolder();
        var w = MainWindowTests.Open("-vendor:" + Library(), "-SessionFolderKey:" + root);
        w.SelectTab(StringTable.TagDashboardScreen());
        var dash = (DashboardView)w.ManHien!;
        dash.SetMonitorVisible(true);
        var view = Field<SignalDashboardView>(dash, "_monitor");
        var start = Field<Button>(view, "_startStop");
        var status = Field<TextBlock>(view, "_recordStatus");
        // Before any session the start button is off, and the status gives the not-running reason.
        Assert.False(start.IsEnabled);
        Assert.Equal(StringTable.NotRunningReason(), status.Text);
        w.Phien.Launch();
        Assert.True(Pump.Until(() => w.Phien.IsConnected));
        w.SelectTab(StringTable.TagDashboardScreen());
        Assert.True(Pump.Until(() => start.IsEnabled && w.Phien.CurrentSample!.VongQuay.Rpm > 0, 20));
        Assert.Equal(StringTable.GetString5252(), status.Text);

        // A file where the captures folder goes makes the save fail.
        string captures = Path.Combine(w.Phien.ActiveSession!.ThuMucPhien, "captures");
        File.WriteAllText(captures, "");
        start.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Start begins a capture right away, even though saving it will fail later.
        Assert.True(w.Phien.Monitor.GetRunState().Dangchep);
        var label = Field<TextBox>(view, "_label");
        var mark = Field<Button>(view, "_mark");
        Assert.True(Pump.Until(() => w.Phien.Monitor.GetRunState().Mau > 50));
        // Marks until the mark button turns off, at most 33 times, with a distinct label for each.
        for (int i = 0; i < 33 && mark.IsEnabled; i++)
        {
            label.Text = "m" + i;
            mark.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pump.Until(() => false, 0.05);
        }
        Assert.Equal(SessionRecorder.MarkerLimit, w.Phien.Monitor.GetRunState().Dau.Length);
        Assert.False(mark.IsEnabled);
        start.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Pump.Until(() => w.Phien.Monitor.SaveError != null));
        // Gives the view time to show the retry button after the save error.
        Pump.Until(() => false, 0.3);
        var retry = Field<Button>(view, "_retry");
        Assert.True(retry.IsVisible);
        File.Delete(captures);
        retry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Pump.Until(() => !w.Phien.Monitor.Saving && w.Phien.Monitor.SaveError == null));
        var capture = w.Phien.Monitor.Last!;
        Assert.True(File.Exists(Path.Combine(capture.DirectoryPath, "signals.csv")));
        Assert.True(File.Exists(Path.Combine(capture.DirectoryPath, "session.json")));
        Assert.True(Pump.Until(() => status.Text!.StartsWith(StringTable.GetString5253())));

        var markers = Field<ComboBox>(view, "_markers");
        Assert.Equal(SessionRecorder.MarkerLimit, markers.ItemCount);
        Assert.True(Field<Button>(view, "_export").IsEnabled);
        var window = capture.GetWindow((Marker)markers.SelectedItem!, 5, 10)!.Value;
        string csv = Path.Combine(root, "export.csv");
        capture.WriteFileAtomic(csv, window.first, window.last);
        // The exported file holds one line per sample in the window plus a header.
        Assert.Equal(window.count + 1, File.ReadAllLines(csv).Length);
        // Once the adapter's frames stop, the engine-speed sample ages and start is refused.
        Assert.True(Pump.Until(() => !start.IsEnabled && status.Text!.EndsWith(StringTable.NoEngineDataReason()), 30));
        w.Phien.Halt();
        w.Close();
    }

    [Fact]
    public void Rp1210Messages_ParseToFrames_AndRequestsAreBuiltInTheSameLayout()
    {
        byte[] m = [0x01, 0x02, 0x03, 0x04, 0x00, 0xEA, 0x00, 0x06, 0xF9, 0x21, 0xD5, 0xFD, 0x00];
        Assert.True(ApiClient.Parse(m, m.Length, 1, out uint ts, out var f, out var d));
        // The first four bytes are a big-endian timestamp; 00 EA 00 is PGN 59904 in little-endian
        // order, and priority 6 shifted left two bits gives the 0x18 at the start of the
        // identifier.
        Assert.Equal((0x01020304u, 59904, 0xF9, 0x21, "18EA21F9"), (ts, f.ParameterGroupNumber, f.SourceAddress, f.DestinationAddress, f.Id));
        Assert.Equal(new byte[] { 0xD5, 0xFD, 0x00 }, d);
        Assert.True(ApiClient.Parse([0, 0, 0, 0, 0x04, 0xF0, 0x00, 0x03, 0x00, 0xFF, 0xAA], 11, 1, out _, out f, out _));
        // PGN 61444 is a broadcast PGN, so the destination reads as 255 and the identifier carries
        // source 00.
        Assert.Equal((61444, 255, "0CF00400"), (f.ParameterGroupNumber, f.DestinationAddress, f.Id));
        // Nine bytes are too short for the ten-byte header, so parsing fails.
        Assert.False(ApiClient.Parse(m, 9, 1, out _, out _, out _));
        Assert.Equal(m[4..], ApiClient.Message(59904, 6, 0xF9, 0x21, 0xD5, 0xFD, 0x00));
    }

    [Fact]
    public void Timestamps_KeepGoingForwardPastTheWrap()
    {
        var roll = new TimestampRollover();
        // Raw values are milliseconds; after 4294967000, a raw 100 counts as a wrap: (4294967296 +
        // 100) / 1000 = 4294967.396 s.
        Assert.Equal(4294967.0, roll.ToElapsedSeconds(4294967000, 1), 3);
        Assert.Equal(4294967.396, roll.ToElapsedSeconds(100, 1), 3);
        // A small step back from 100 to 50 is taken as out of order rather than a second wrap, so
        // the count stays at 1.
        Assert.Equal(4294967.346, roll.ToElapsedSeconds(50, 1), 3);
        Assert.Equal(1, roll.SoLanTran);
    }

    [Fact]
    public void Requests_AreSpacedOneAPoll_AndARefusalPostponesByFiveSeconds()
    {
        var sent = new List<(double, uint)>();
        double now = 0;
        var s = new PgnRequestScheduler();
        void Poll(double t, bool ok) { now = t; s.Poll(t, () => ok, (pgn, _) => sent.Add((now, pgn)), null!); }
        Poll(11.9, true);
        Assert.Empty(sent);
        Poll(12, false);
        Poll(13, false);
        Assert.Empty(sent);
        Poll(17, true);
        Poll(17.01, true);
        Poll(17.05, true);
        // Nothing is sent before 12; a refusal at 12 postpones the next try to 17, 17.01 sends
        // nothing, and 17.05 sends the second request.
        Assert.Equal(new[] { (17.0, 64981u), (17.05, 65253u) }, sent);
    }

    [Fact]
    public void EngineRun_ClosesAtItsDeadline_OrWhenItsSamplesAreFull()
    {
        var id = new EcuIdentity("s", "p", 1, 0);
        SignalReading At(double ms) => new(id, 61444, 190, FrameDecoder.EngineSpeed, "rpm", ms, 650);
        var run = new SessionRecorder(Pump.NewFolder(), 1000, "on", 100, 2);
        run.Record(At(2000));
        run.Record(At(2900));
        Assert.Null(run.EndReason);
        run.Record(At(3500));
        // The window closes at 3000, 1000 after the first reading at 2000; the 3500 reading ends
        // it and is not counted.
        Assert.Equal(("time_limit", 3000.0, 2), (run.EndReason, run.End, run.SampleCount));
        run = new SessionRecorder(Pump.NewFolder(), 0, "on", 3, 300);
        foreach (var t in new[] { 10.0, 20, 30, 40 }) run.Record(At(t));
        // With these arguments the fourth reading exceeds the three-sample cap, so the end is the
        // third reading's time.
        Assert.Equal(("sample_limit", 30.0, 3), (run.EndReason, run.End, run.SampleCount));
    }
}
