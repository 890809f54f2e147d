/*
 * Drives the app's screens in headless Avalonia and checks the session-folder logic behind them.
 * Tests raise click and key events on controls, then poll the main window's state with Pump.Until.
 * Controls are found by their position among logical descendants, so the tests depend on the order
 * of buttons and text blocks in each screen's tree. Several tests first record finished trial runs
 * with Recorded, then open them through ReplayFolder or the session browser. Others call the
 * helpers for status text, filters, comparison and the low-voltage flag directly, with no window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Alerts;
using App.Caching;
using Dashboard;
using J1939Frames;
using Mirovia.Preview;
using Resources;
using Xunit;
using static Mirovia.Tests.ReplayTests;

namespace Mirovia.Tests;

public class ScreenTests
{
    /// <summary>
    /// Raises the click routed event directly, so the button's handler runs at once without pointer
    /// input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The index counts Button descendants in logical-tree order; ElementAt throws, and so fails
    /// the test, if the screen has fewer buttons.
    /// </summary>
    static Button ButtonOf(Control screen, int index) => screen.GetLogicalDescendants().OfType<Button>().ElementAt(index);

    /// <summary>
    /// A null Text becomes an empty string, so Equal and Contains asserts compare strings instead
    /// of failing on null.
    /// </summary>
    static string TextOf(Control screen, int index) => screen.GetLogicalDescendants().OfType<TextBlock>().ElementAt(index).Text ?? "";

    /// <summary>A finished trial run of the sample under the root; returns its folder.</summary>
    static string Recorded(string root)
    {
        // Each run creates its own folder under GocKetQua, so two calls with the same root give
        // the two separate folders the browser test compares.
        var run = new CaptureSession { GocKetQua = root };
        run.StartFolderReplay(Pump.SampleFolder, 200);
        // The returned ThuMucPhien is read only after this wait of up to 20 seconds for the run to
        // exit.
        run.WaitForExit(20000);
        return run.ThuMucPhien;
    }

    [AvaloniaFact]
    public void StartTab_ShowsTheStatusForEachState_AndItsButtonsLeadOn()
    {
        // Each test passes a new folder as the session folder, so its windows do not share
        // recorded sessions with other tests.
        var w = MainWindowTests.Open("-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:40");
        var start = (RefreshableScreen)w.ManHien!;
        Assert.Equal(StringTable.aPB(), TextOf(start, 0));
        // With no host to connect to, the first button starts no session and puts the
        // host-not-running text into the second text block.
        Click(ButtonOf(start, 0));
        Assert.Equal(StringTable.HostNotRunning(), TextOf(start, 1));
        Assert.Null(w.Phien.ActiveSession);
        Assert.True(ButtonOf(start, 1).IsEnabled);
        // The second button starts a trial run and switches to home; on the start tab the status
        // then matches what SessionStatusText gives for a live trial.
        Click(ButtonOf(start, 1));
        Assert.Equal(StringTable.TagHomeScreen(), w.TenManHien);
        w.SelectTab(StringTable.TagStartScreen());
        Assert.Equal(StringTable.aPG(), TextOf(start, 0));
        Assert.True(Pump.Until(() => w.Phien.Result != null));
        w.SelectTab(StringTable.TagStartScreen());
        Assert.Equal(StringTable.aPE(), TextOf(start, 0));
        // The third and fourth start-tab buttons open the replay and log screens;
        // RestorePreviousScreen returns to the start screen before the fourth is pressed.
        Click(ButtonOf(start, 2));
        Assert.IsType<ReplayScreen>(w.ManHien);
        w.RestorePreviousScreen();
        Click(ButtonOf((Control)w.ManHien!, 3));
        Assert.IsType<LogScreen>(w.ManHien);
        w.Close();
    }

    [Fact]
    public void SessionStatus_CoversNoneStoppedLiveAndTrial()
    {
        // Traced cases: a null session gives aPB, an unstarted session aPC, a live trial aPG, a
        // trial stopped by Ngat with no result aPF, and any non-null SessionResult gives aPE.
        Assert.Equal(StringTable.aPB(), PageCacheHelper.SessionStatusText((CaptureSession?)null, null));
        Assert.Equal(StringTable.aPC(), PageCacheHelper.SessionStatusText(new CaptureSession(), null));
        var trial = new CaptureSession { GocKetQua = Pump.NewFolder() };
        trial.StartFolderReplay(Pump.SampleFolder, 1);
        // The status is read straight after starting, while the trial is still live.
        Assert.Equal(StringTable.aPG(), PageCacheHelper.SessionStatusText(trial, null));
        trial.Ngat();
        // Waiting for exit makes the next status reflect a run that has fully stopped.
        trial.WaitForExit(5000);
        Assert.Equal(StringTable.aPF(), PageCacheHelper.SessionStatusText(trial, null));
        Assert.Equal(StringTable.aPE(), PageCacheHelper.SessionStatusText(trial, new SessionResult()));
    }

    [AvaloniaFact]
    public void ReplayScreen_ChoosesASessionInTheBrowser_ReplaysExitsAndGoesBack()
    {
        var opened = new List<Window>();
        // The class handler records every window opened during the test, so the browser and
        // dialogs can be found; disposing sub removes it.
        using var sub = Window.WindowOpenedEvent.AddClassHandler<Window>((x, _) => opened.Add(x));
        var w = MainWindowTests.Open("-SessionFolderKey:" + Pump.NewFolder());
        w.NavigateTo(StringTable.TagReplayScreen());
        var screen = (ReplayScreen)w.ManHien!;
        // The second button stays disabled until a replay is being watched.
        Assert.False(ButtonOf(screen, 1).IsEnabled);
        Click(ButtonOf(screen, 0));
        // Polls until the newest opened window is the session browser and its list has loaded at
        // least one row.
        Assert.True(Pump.Until(() => opened.LastOrDefault() is SessionBrowserWindow b && Field<ListBox>(b, "_sessions").ItemCount > 0));
        var browser = (SessionBrowserWindow)opened.Last();
        // Return in the list picks a session; the window then starts the replay and shows the home
        // tab.
        Field<ListBox>(browser, "_sessions").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Return });
        Assert.True(Pump.Until(() => w.Phien.DangXemReplay));
        Assert.Equal(StringTable.TagHomeScreen(), w.TenManHien);
        w.NavigateTo(StringTable.TagReplayScreen());
        Assert.True(ButtonOf(screen, 1).IsEnabled);
        // The second button ends the replay, and the third goes back to the start tab.
        Click(ButtonOf(screen, 1));
        Assert.True(Pump.Until(() => !w.Phien.DangXemReplay));
        w.NavigateTo(StringTable.TagReplayScreen());
        Click(ButtonOf(screen, 2));
        Assert.Equal(StringTable.TagStartScreen(), w.TenManHien);
        w.Close();
    }

    [AvaloniaFact]
    public void SessionBrowser_ListsFiltersShowsDetailsComparesAndReportsAFailedOpen()
    {
        string root = Pump.NewFolder();
        // Two recorded runs plus the sample give the three rows awaited below.
        string a = Recorded(root), b = Recorded(root);
        var opened = new List<Window>();
        using var sub = Window.WindowOpenedEvent.AddClassHandler<Window>((x, _) => opened.Add(x));
        var w = MainWindowTests.Open("-SessionFolderKey:" + root);
        var browser = new SessionBrowserWindow(w);
        // The ShowDialog task is discarded so the test keeps running while the dialog is open.
        _ = browser.ShowDialog<ReplayFolder?>(w);
        var list = Field<ListBox>(browser, "_sessions");
        Assert.True(Pump.Until(() => list.ItemCount >= 3));
        var rows = list.Items.Cast<ReplayFolder>().ToList();
        Assert.Contains(rows, r => r.Kind == ReplayFolder.ReplayKind.Sample);
        Assert.Contains(rows, r => r.Folder == a && r.Report != null && r.Frames == ReplayFolder.FrameStatus.Available);

        var vehicle = Field<TextBox>(browser, "_vehicle");
        // RunJobs drains the dispatcher so the text filter is applied before counting; the VIN
        // fragment "xkyd49" matches all three rows.
        vehicle.Text = "no such vin";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, list.ItemCount);
        vehicle.Text = "xkyd49";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(3, list.ItemCount);
        // A from-date of tomorrow excludes every row; the button captioned GetString4941 brings
        // the full list back.
        Field<DatePicker>(browser, "_from").SelectedDate = DateTimeOffset.Now.AddDays(1);
        Assert.Equal(0, list.ItemCount);
        Click(browser.GetLogicalDescendants().OfType<Button>().Single(x => (string?)x.Content == StringTable.GetString4941()));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(rows.Count, list.ItemCount);

        // Selecting a shows its folder at the start of the details; marking it as baseline and
        // then selecting b enables comparison.
        list.SelectedItem = rows.Single(r => r.Folder == a);
        Assert.StartsWith(a, Field<TextBlock>(browser, "_detail").Text);
        Click(Field<Button>(browser, "_baseline"));
        list.SelectedItem = rows.Single(r => r.Folder == b);
        Assert.True(Field<Button>(browser, "_compare").IsEnabled);
        int before = opened.Count;
        // Compare opens a window with one SelectableTextBlock; both runs replay the same sample,
        // so an engine-speed line with code 00 is expected.
        Click(Field<Button>(browser, "_compare"));
        Assert.True(Pump.Until(() => opened.Count > before));
        string text = opened.Last().GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text!;
        Assert.Contains(StringTable.GetString4987(), text);
        Assert.Contains(FrameDecoder.EngineSpeed + StringTable.GetString5285() + "00", text);
        opened.Last().Close();

        // With b's ZH file deleted, the report button shows GetString5283 in the status text.
        File.Delete(Path.Combine(b, StringTable.ZH()));
        Click(Field<Button>(browser, "_report"));
        Assert.Equal(StringTable.GetString5283(), Field<TextBlock>(browser, "_status").Text);
        browser.Close();
        w.Close();
    }

    [Fact]
    public void Comparison_ListsReadingsForOneVehicle_AndRefusesTwoVehicles()
    {
        string root = Pump.NewFolder();
        var a = ReplayFolder.Open(Recorded(root), null!, CancellationToken.None);
        var b = ReplayFolder.Open(Recorded(root), null!, CancellationToken.None);
        // Both folders hold the sample vehicle, so engine speed compares with equal values on each
        // side.
        Assert.True(a.IsSameVehicle(b));
        var deltas = a.CompareReadings(b).ToList();
        Assert.Contains(deltas, d => d.Name == FrameDecoder.EngineSpeed && d.Code == "00" && d.ValueA == d.ValueB);
        string other = Pump.NewFolder();
        // A copy of a's ZH file with the VIN replaced makes folder c a different vehicle, and
        // comparing across vehicles yields no rows.
        File.WriteAllText(Path.Combine(other, StringTable.ZH()), File.ReadAllText(a.Report).Replace("1XKYD49X0KJ123456", "4V9NK2KF3OV169554"));
        var c = ReplayFolder.Open(other, null!, CancellationToken.None);
        Assert.Equal("4V9NK2KF3OV169554", c.Vin);
        Assert.False(a.IsSameVehicle(c));
        Assert.Empty(a.CompareReadings(c));
    }

    [Fact]
    public void Filters_MatchVinOrUnitText_AndDatesInclusively()
    {
        var s = ReplayFolder.Open(Recorded(Pump.NewFolder()), null!, CancellationToken.None);
        // day is midnight of the session date. Vehicle text is trimmed and matched without regard
        // to case (" kyd49 " matches), unit text such as "eng-1" also matches, and both date
        // bounds are inclusive: from = to = day matches, while the next day as from or the
        // previous day as to does not.
        var day = new DateTimeOffset(s.Date.Date);
        Assert.True(s.Matches("", null, null));
        Assert.True(s.Matches(" kyd49 ", null, null));
        Assert.True(s.Matches("eng-1", null, null));
        Assert.False(s.Matches("TX-12", null, null));
        Assert.True(s.Matches(null!, day, day));
        Assert.False(s.Matches(null!, day.AddDays(1), null));
        Assert.False(s.Matches(null!, null, day.AddDays(-1)));
    }

    [AvaloniaFact]
    public void Home_ShowsVehicleRowsValueRowsAndGaugesThatFollowTheData()
    {
        // A start folder makes the window begin a trial run from the sample when it opens.
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:10");
        var home = (HomeScreen)w.ManHien!;
        Assert.True(Pump.Until(() => w.Phien.CurrentSample?.Vin != null && w.Phien.CurrentSample.VongQuay.Rpm > 0));
        // The condition is never true, so this call serves only as a short pause to let the screen
        // catch up with the data.
        Pump.Until(() => false, 0.3);
        var vehicle = Field<Grid>(home, "_vehicle");
        // The vehicle grid holds three children per row for SO_DONG rows; child 4 carries the VIN.
        Assert.Equal(VehicleInfoFormatter.SO_DONG * 3, vehicle.Children.Count);
        Assert.Equal("1XKYD49X0KJ123456", ((TextBlock)vehicle.Children[4]).Text);
        var rows = Field<List<(PidEntry Entry, ValueRow Row, TextBlock Value)>>(home, "_rows");
        // Entries without ThayKim become value rows and entries with ThayKim become gauges, so the
        // two counts together cover EntryTable.
        Assert.Equal(DiagnosticChecks.EntryTable.Count(e => !e.ThayKim), rows.Count);
        var battery = rows.Single(r => r.Entry.Khoa == StringTable.GetString512());
        Assert.Equal(Alerts.ValueKind.So, battery.Row.Kieu);
        Assert.Equal(DiagnosticChecks.EntryTable.Count(e => e.ThayKim), Field<System.Collections.IList>(home, "_gauges").Count);
        var rpm = Field<SignalMonitor>(home, "_rpm");
        // The rpm monitor must have a value (Co), and that value must change while the replay goes
        // on.
        Assert.True(rpm.Co);
        double first = rpm.GiaTri;
        Assert.True(Pump.Until(() => rpm.GiaTri != first));
        w.Phien.Halt();
        w.Close();
    }

    [Fact]
    public void LowVoltage_TripsBelowTheLimit_AndClearsAfterFifteenGoodSeconds()
    {
        // Trace: 11.5 while DangNo sets the flag at second 0; readings of 13.8 keep it set at
        // seconds 1 and 15 and clear it at 16. With ChuaXacDinh, a low reading does not set it.
        var checks = new DiagnosticChecks();
        var m = new Measurement { VongQuay = new EngineReading { TrangThai = PowerState.DangNo } };
        Assert.True(checks.UpdateLowVoltageFlag(11.5, m));
        m.GiayPhien = 1;
        Assert.True(checks.UpdateLowVoltageFlag(13.8, m));
        m.GiayPhien = 15;
        Assert.True(checks.UpdateLowVoltageFlag(13.8, m));
        m.GiayPhien = 16;
        Assert.False(checks.UpdateLowVoltageFlag(13.8, m));
        m.VongQuay.TrangThai = PowerState.ChuaXacDinh;
        Assert.False(checks.UpdateLowVoltageFlag(11.5, m));
    }

    [AvaloniaFact]
    public void UpdateTab_ShowsTheResultOfTheLastRun()
    {
        var w = MainWindowTests.Open("-KeyStartFolder:" + Pump.SampleFolder, "-SessionFolderKey:" + Pump.NewFolder(), "-KeyNumericSetting:40");
        // With no further input, the finished run moves the window to the update tab; its second
        // text block must contain the result's GhiChuGui, BienBan and ThuMuc.
        Assert.True(Pump.Until(() => w.TenManHien == StringTable.TagUpdateScreen()));
        var text = TextOf((Control)w.ManHien!, 1);
        Assert.Contains(w.Phien.Result!.GhiChuGui, text);
        Assert.Contains(w.Phien.Result.BienBan!, text);
        Assert.Contains(w.Phien.Result.ThuMuc, text);
        w.Close();
    }

    [AvaloniaFact]
    public void LogScreen_ShowsLinesAndTheOverlayNewestLast_AndGoesBack()
    {
        var w = MainWindowTests.Open();
        LogHub.Log("first-line");
        LogHub.Log("last-line");
        LogHub.OverlaySink("overlay-text");
        w.NavigateTo(StringTable.TagLogScreen());
        var log = (LogScreen)w.ManHien!;
        string lines = Field<TextBlock>(log, "_lines").Text!;
        // Lines are listed oldest first, with the newest at the end; the overlay text appears
        // separately, and the first button returns to the start tab.
        Assert.True(lines.IndexOf("first-line") < lines.IndexOf("last-line"));
        Assert.EndsWith("last-line", lines);
        Assert.Equal("overlay-text", Field<TextBlock>(log, "_overlay").Text);
        Click(ButtonOf(log, 0));
        Assert.Equal(StringTable.TagStartScreen(), w.TenManHien);
        w.Close();
    }
}
