/*
 * Hosts the main window: tab radio buttons whose Tag strings pick screens, which are built on
 * first use, cached by tag and shown in Than. Phien raises Nhip and DoiTrangThai, which feed
 * RefreshStatusUi to repaint the chip, the vehicle title, the stop button and the fault-count tab
 * label, and can switch tabs on their own when a connection, a result or the error count changes.
 * Closing is guarded: while a session runs, the close is cancelled and the session is halted on a
 * 200 ms timer until it stops, and monitor data must finish saving first. _manHien, _manTruoc and
 * _manTruocMaLoi let off-tab screens and the fault-codes screen return the user to where they
 * were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Alerts;
using App.Caching;
using Dashboard;
using J1939Frames;
using Resources;

namespace Mirovia.Preview;

public partial class MainWindow : Window
{
      /// <summary>
      /// Shared with the screens through this window; its Nhip and DoiTrangThai events are
      /// subscribed in the constructor.
      /// </summary>
      internal readonly SessionController Phien = new SessionController();
      /// <summary>
      /// Screen cache keyed by tab tag; HienThiMan fills it on first visit, and ApplyModeChange
      /// removes two entries so those screens are rebuilt.
      /// </summary>
      private readonly Dictionary<string, Control> _man = new();
      /// <summary>
      /// Hosted in HangReplay and refreshed on every Nhip tick and after a replay opens.
      /// </summary>
      private readonly ReplayBar _replayControls = new();
      /// <summary>
      /// Tag of the screen now shown, or the custom-content tag after ShowCustomContent.
      /// </summary>
      private string? _manHien;
      /// <summary>
      /// IsConnected as seen at the previous state change, so the jump to the home tab fires only
      /// on a false-to-true edge.
      /// </summary>
      private bool _daNoiTruoc;
      /// <summary>
      /// Last Result already acted on; it is compared by reference, so each new result object
      /// switches tabs once.
      /// </summary>
      private SessionResult? _kqTruoc;
      /// <summary>
      /// ErrorCount last seen by TuDongTabLoi; only a change from this value triggers anything.
      /// </summary>
      private int _soLoiTruoc;
      /// <summary>
      /// Once set, HandleSessionCloseRequest lets the close through; it is cleared again if the
      /// user keeps unsaved monitor data.
      /// </summary>
      private bool _dongThat;
      /// <summary>
      /// True while WaitMonitorClose runs, so repeated close requests don't start a second wait.
      /// </summary>
      private bool _waitingMonitorClose;
      /// <summary>
      /// Set when the user agrees to drop monitor data that failed to save; later closes then skip
      /// the save check.
      /// </summary>
      private bool _discardMonitorOnClose;
      /// <summary>
      /// Title saved before the closing suffix is added, restored if closing is abandoned.
      /// </summary>
      private string? _titleBeforeSessionClose;
      private string? _manTruoc;     // màn đang xem trước khi sang màn ngoài tab (để Thoát trả về)
      private string? _manTruocMaLoi;// màn đang xem trước khi chuyển sang Mã lỗi — để quay về đúng chỗ.
      /// <summary>
      /// When true, the stop button stays visible whatever RunChecks.CanStop and NgatTay say.
      /// </summary>
      internal bool TuKiemNutNgat;
      private Avalonia.Threading.DispatcherTimer? _choDong; // đang chờ phiên dừng để đóng app
      private bool _dangHoiTreo;     // đang hỏi giữa lúc phiên đang dở (đừng đóng app)

    /// <summary>
    /// Steps run in order: markup strings first, then saved size, tab handlers, session events and
    /// the start screen; KhoiTao waits for Opened, so startup work runs once the window exists.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        GanChuoiGiaoDien();
        HangReplay.Content = _replayControls;

        // The error tab is hidden but still selectable, since SelectTab matches on Tag only.
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && (string?)r.Tag == StringTable.TagErrorScreen()) r.IsVisible = false;

        StartupTrace.Log(StringTable.TraceStartup());

        // Kích thước cửa sổ đã lưu; không có → phóng to.
        var kt = Settings.SettingsStore.Get(StringTable.KeyWindowSize(), StringTable.GetString9());
        // Expects two integers joined by one x, such as 1280x800; any other value falls back to a
        // maximized window.
        var parts = kt.Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h))
        {
            Width = w; Height = h;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
            WindowState = WindowState.Maximized;

        NhanBan.Text = StringTable.VersionPrefix() + PhienBanApp.So;
        // IsCheckedChanged fires on both check and uncheck; only the newly checked button
        // navigates.
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb)
                rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true) DangChuyenTab((string)rb.Tag!); };
        ThemeButton.Click += (_, _) => ToggleThemeVariant();
        NutNgat.Content = UiResources.NutNgat;
        NutNgat.Click += async (_, _) => await ConfirmStopAsync();
        // Theme changes redraw the theme icon, whose shape and fill differ between dark and light.
        ActualThemeVariantChanged += (_, _) => CapNhatNut();
        // Hands Updater the CoTheCai predicate, which is false while a session or any flash or
        // regeneration flag is active.
        Updater.CoTheCai = CoTheCai;
        Phien.Nhip += CapNhatGiaoDien;
        Phien.DoiTrangThai += CapNhatTheoTrangThai;
        // Shows the start screen without checking its tab button.
        HienThiMan(StringTable.TagStartScreen());
        CapNhatNut();
        Opened += (_, _) => KhoiTao();
        Closing += (_, e) => MainWindow_Closing(this, e); // tắt app: đợi nếu còn log chạy nền
    }

    // Chuỗi, lớp và màu của phần giao diện trong tệp .axaml
    private void GanChuoiGiaoDien()
    {
        Title = StringTable.WindowTitle();
        GanMau(this, BackgroundProperty, StringTable.BrushWindowBackground());
        NhanSanPham.Text = StringTable.WindowTitle();
        GanMau(NhanSanPham, TextBlock.ForegroundProperty, StringTable.BrushAccent());
        if (NhanBan.Parent is Border khungBan)
            GanMau(khungBan, Border.BorderBrushProperty, StringTable.BrushBorder());
        NhanBan.Text = StringTable.VersionTextDefault();
        GanMau(NhanBan, TextBlock.ForegroundProperty, StringTable.BrushAccent());
        GanMau(CarNameText, TextBlock.ForegroundProperty, StringTable.BrushText());
        CarNameText.Text = StringTable.NoSessionText();
        GanMau(XeChiTiet, TextBlock.ForegroundProperty, StringTable.BrushSubText());

        string[] the =
        {
            StringTable.TagStartScreen(), StringTable.TagHomeScreen(), StringTable.TagFaultCodesScreen(),
            StringTable.TagTestScreen(), StringTable.TagDashboardScreen(), StringTable.TagUpdateScreen(),
            StringTable.TagErrorScreen(),
        };
        string[] chu =
        {
            StringTable.StartTabText(), StringTable.HomeTabText(), StringTable.FaultCodesTabText(),
            StringTable.TestTabText(), StringTable.DashboardTabText(), StringTable.UpdateTabText(),
            StringTable.ErrorTabText(),
        };
        // Walks the tabs and both arrays in step and stops at the shorter; a non-RadioButton child
        // still uses up an index. The last entry, the error tab, also gets a tooltip.
        for (int i = 0; i < the.Length && i < HangTab.Children.Count; i++)
        {
            if (HangTab.Children[i] is not RadioButton rb) continue;
            rb.Classes.Add(StringTable.TabClass());
            rb.Tag = the[i];
            // Sharing one group name makes checking one tab uncheck the others.
            rb.GroupName = StringTable.TabClass();
            if (rb.Content is TextBlock tb) tb.Text = chu[i];
            if (i == the.Length - 1) ToolTip.SetTip(rb, StringTable.ErrorTabTooltip());
        }

        GanMau(Chip, Border.BorderBrushProperty, StringTable.BrushChipBorder());
        GanMau(ChipCham, Avalonia.Controls.Shapes.Shape.FillProperty, StringTable.BrushIdle());
        ChipChu.Text = StringTable.ChipTextDefault();
        GanMau(ChipChu, TextBlock.ForegroundProperty, StringTable.BrushSubText());
        ThemeButton.Classes.Add(StringTable.ThemeButtonClass());
        ToolTip.SetTip(ThemeButton, StringTable.ThemeButtonTooltip());
        ThemeIcon.Classes.Add(StringTable.ThemeButtonClass());
        NutNgat.Classes.Add(StringTable.StopButtonClass1());
        NutNgat.Classes.Add(StringTable.StopButtonClass2());
    }

    /// <summary>
    /// Binds to a resource observable rather than a fixed value, so the brush follows resource
    /// changes such as a theme switch.
    /// </summary>
    private static void GanMau(Control c, AvaloniaProperty p, string khoa) => c.Bind(p, c.GetResourceObservable(khoa));

    // Số lỗi vừa đổi khi đang ở một màn làm việc → về màn đầu
    private void TuDongTabLoi(bool boQua = false)
    {
        if (Phien.ErrorCount == _soLoiTruoc) return;
        _soLoiTruoc = Phien.ErrorCount;
        if (boQua) return;
        if (_manHien == StringTable.TagHomeScreen() || _manHien == StringTable.TagTestScreen()
            || _manHien == StringTable.TagFaultCodesScreen() || _manHien == StringTable.TagDashboardScreen()
            || _manHien == StringTable.TagLogScreen())
            SelectTab(StringTable.TagStartScreen());
    }

    // Đợi dữ liệu giám sát lưu xong rồi mới đóng; lưu lỗi thì hỏi có bỏ đi không
    private async void WaitMonitorClose()
    {
        _waitingMonitorClose = true;
        try
        {
            await Task.Yield();
            await Phien.Monitor.WaitForSave;
            if (Phien.Monitor.SaveError != null)
            {
                // HandleSessionCloseRequest may have disabled the window; it is re-enabled so the
                // dialog and the restored UI can be used.
                IsEnabled = true;
                _discardMonitorOnClose = await ConfirmDialog.ShowAsync(this, StringTable.ConfirmTitle(),
                    StringTable.MonitorSaveFailedText(), null);
                // Declining keeps the app open: the closing state is reset, the title restored and
                // the dashboard shown with the monitor visible.
                if (!_discardMonitorOnClose)
                {
                    Phien.ResetClosing();
                    _dongThat = false;
                    _choDong = null;
                    if (_titleBeforeSessionClose != null) Title = _titleBeforeSessionClose;
                    SelectTab(StringTable.TagDashboardScreen());
                    (ManHien as DashboardView)?.SetMonitorVisible(true);
                    return;
                }
            }
            // Close re-enters MainWindow_Closing, where the monitor check now passes because the
            // save is over or the discard flag is set.
            ErrorReporter.RunGuarded(Close, StringTable.CloseAfterMonitorContext());
        }
        finally
        {
            _waitingMonitorClose = false;
        }
    }

    // Phiên còn chạy: huỷ lệnh đóng, dừng phiên rồi đóng khi phiên đã dừng
    internal bool HandleSessionCloseRequest(WindowClosingEventArgs e)
    {
        var bom = Phien.ActiveSession;
        if (_dongThat || bom == null || !bom.DangChay || e.CloseReason == WindowCloseReason.OSShutdown)
            return false;
        e.Cancel = true;
        // A repeated close request while the stop timer already runs is only cancelled again, so
        // BeginClose and the title suffix are applied once.
        if (_choDong != null) return true;
        Phien.BeginClose();
        IsEnabled = false;
        _titleBeforeSessionClose = Title;
        Title += StringTable.ClosingTitleSuffix();
        var closingSince = DateTime.UtcNow;
        // Polls every 200 ms, calling Ngat on each tick while the session still runs. Once it has
        // stopped, the timer stops, _dongThat is set and Close re-enters MainWindow_Closing, which
        // then falls through.
        _choDong = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _choDong.Tick += (_, _) =>
        {
            var dangChay = Phien.ActiveSession;
            if (dangChay != null && dangChay.DangChay)
            {
                dangChay.Ngat();
                // After 25 seconds, and only when no prompt is open and neither a flash write nor
                // critical regeneration is flagged, the user is asked about a force exit; the
                // callback resets closingSince, so a decline means another 25 seconds before the
                // next prompt.
                if (!_dangHoiTreo && (DateTime.UtcNow - closingSince).TotalSeconds >= 25
                    && !RuntimeFlags.FlashDangGhi && !RuntimeFlags.RegenerationCritical)
                    AskForceExit(() => closingSince = DateTime.UtcNow);
                return;
            }
            _choDong!.Stop();
            _dongThat = true;
            ErrorReporter.RunGuarded(Close, StringTable.CloseAfterStopContext());
        };
        _choDong.Start();
        return true;
    }

    // Phiên dừng quá lâu: hỏi có thoát hẳn không; không thì chờ tiếp
    private async void AskForceExit(Action choThem)
    {
        _dangHoiTreo = true;
        try
        {
            bool dongY = await ConfirmDialog.ShowAsync(this, StringTable.ConfirmTitle(),
                Formatter.Localize(StringTable.ForceExitText1(), StringTable.ForceExitText2()), null);
            // State is read again after the dialog because the session may have stopped, or a flag
            // may have been set, while the user decided.
            var bom = Phien.ActiveSession;
            if (!dongY || bom == null || !bom.DangChay)
            {
                choThem();
                return;
            }
            if (RuntimeFlags.FlashDangGhi || RuntimeFlags.RegenerationCritical)
            {
                choThem();
                return;
            }
            // Force exit: the timer stops, Updater shutdown errors are swallowed and the process
            // ends with code 4, skipping the normal close path.
            _choDong?.Stop();
            _dongThat = true;
            try { Updater.Shutdown(); }
            catch { }
            Environment.Exit(4);
        }
        finally
        {
            _dangHoiTreo = false;
        }
    }

    private void DangChuyenTab(string tag)
    {
        // While Phien is closing the screen stays put, even though the radio button shows as
        // checked.
        if (Phien.DangDong) return;
        HienThiMan(tag);
    }

    // Đọc số từ cấu hình (mặc định 10, dưới 1 cũng lấy 10)
    internal static double ReadNumericSetting()
    {
        var s = Settings.SettingsStore.Get(StringTable.KeyNumericSetting(), StringTable.DefaultNumericSetting());
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) && v >= 1 ? v : 10;
    }

    /// <summary>
    /// Starts at the app's base directory and climbs one parent per step, looking for the marker
    /// file under a fixed three-part subpath; the first hit wins. After eight levels, or on
    /// reaching the root, it returns the fallback string.
    /// </summary>
    internal static string FindDataDirectory()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory); // tìm ngược lên tối đa 8 cấp
        for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
        {
            string th = Path.Combine(d.FullName, StringTable.DataDirPart1(), StringTable.DataDirPart2(), StringTable.DataDirPart3());
            if (File.Exists(Path.Combine(th, StringTable.DataMarkerFile()))) return th;
        }
        return StringTable.GetString9();
    }

    /// <summary>
    /// Returns without a signal while closing or when the folder lacks the marker file; otherwise
    /// it starts a live session and selects home.
    /// </summary>
    internal void StartSessionFromFolder(string thuMuc, double tyLeNgat)
    {
        if (Phien.DangDong) return;
        if (string.IsNullOrEmpty(thuMuc) || !File.Exists(Path.Combine(thuMuc, StringTable.DataMarkerFile()))) return;
        Phien.StartLive(thuMuc, tyLeNgat); SelectTab(StringTable.TagHomeScreen());
    }

    internal void OpenReplay(string thuMuc, double tyLeNgat)
    {
        // Whitespace-only paths are also refused here. TryStartReplay can still reject the folder,
        // and the replay bar updates only once a replay has started.
        if (Phien.DangDong || string.IsNullOrWhiteSpace(thuMuc) || !File.Exists(Path.Combine(thuMuc, StringTable.DataMarkerFile()))) return;
        if (!Phien.TryStartReplay(thuMuc, tyLeNgat)) return;
        _replayControls.UpdateFromWindow(this); SelectTab(StringTable.TagHomeScreen());
    }

    internal void ExitReplay()
    {
        // Does nothing unless a replay is showing; otherwise closes it, sets a status message and
        // returns to the start tab.
        if (!Phien.DangXemReplay) return;
        Phien.Close();
        Phien.SetStatus(Formatter.Localize(StringTable.ReplayStoppedText1(), StringTable.ReplayStoppedText2()));
        SelectTab(StringTable.TagStartScreen());
    }

    /// <summary>
    /// Null for custom content and for any tag not cached by HienThiMan.
    /// </summary>
    internal Control? ManHien => _manHien != null && _man.TryGetValue(_manHien, out var m) ? m : null;
    internal string? TenManHien => _manHien;

    // Chọn tab theo Tag
    internal void SelectTab(string tag)
    {
        // Checks the first button whose Tag matches, and that button's handler then shows the
        // screen. Nothing happens if no tab matches, and a button that is already checked raises
        // no change.
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && (string?)r.Tag == tag) { r.IsChecked = true; return; }
    }

    // Có tab thì chọn tab; không thì nhớ màn hiện tại rồi mở màn ngoài tab
    internal void NavigateTo(string tag)
    {
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && (string?)r.Tag == tag) { SelectTab(tag); return; }
        // Remembers where the user came from, but not when re-entering the same screen, so
        // _manTruoc never points at itself.
        if (_manHien != tag) _manTruoc = _manHien;
        // Every tab is unchecked so none looks selected while an off-tab screen is shown; uncheck
        // events don't navigate.
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && r.IsChecked == true) r.IsChecked = false;
        HienThiMan(tag);
    }

    /// <summary>
    /// The control goes straight into Than and is not cached; ManHien then gives null for it.
    /// </summary>
    internal void ShowCustomContent(Control noiDung)
    {
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && r.IsChecked == true) r.IsChecked = false;
        _manHien = StringTable.TagCustomContent();
        Than.Content = noiDung;
    }

    /// <summary>
    /// Falls back to the start tab when no previous screen is known or it has no tab. The target is
    /// unchecked first so that checking it again raises IsCheckedChanged and shows its screen
    /// again.
    /// </summary>
    internal void RestorePreviousScreen()
    {
        string tag = _manTruoc ?? StringTable.TagStartScreen();
        bool coTab = false;
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && (string?)r.Tag == tag) coTab = true;
        if (!coTab) tag = StringTable.TagStartScreen();
        foreach (var o in HangTab.Children)
            if (o is RadioButton r && (string?)r.Tag == tag && r.IsChecked == true) r.IsChecked = false;
        SelectTab(tag);
    }

    /// <summary>
    /// Returns to the screen left before the fault-codes screen, or to home if none was recorded.
    /// </summary>
    internal void ReturnFromErrorScreen() => NavigateTo(_manTruocMaLoi ?? StringTable.TagHomeScreen());

    /// <summary>
    /// Builds the screen for a tag on first use and caches it; an unknown tag gets a cached
    /// UnknownScreen.
    /// </summary>
    private void HienThiMan(string tag)
    {
        if (!_man.TryGetValue(tag, out var man))
        {
            if (tag == StringTable.TagStartScreen()) man = new RefreshableScreen(this);
            else if (tag == StringTable.TagHomeScreen()) man = new HomeScreen();
            else if (tag == StringTable.TagTestScreen()) man = new TestStepView();
            else if (tag == StringTable.TagFaultCodesScreen()) man = new AboutScreen();
            else if (tag == StringTable.TagErrorScreen()) man = new ErrorScreen(this);
            else if (tag == StringTable.TagDashboardScreen()) man = new DashboardView(this);
            else if (tag == StringTable.TagUpdateScreen()) man = new UpdateScreen(this);
            else if (tag == StringTable.TagLogScreen()) man = new LogScreen(this);
            else if (tag == StringTable.TagReplayScreen()) man = new ReplayScreen(this);
            else man = new UnknownScreen(tag);
            _man[tag] = man;
        }
        // Records the screen left behind only on entering the fault-codes screen, not on showing
        // it again, so the return target is kept.
        if (tag == StringTable.TagFaultCodesScreen() && _manHien != null && _manHien != StringTable.TagFaultCodesScreen())
            _manTruocMaLoi = _manHien;
        _manHien = tag;
        // Runs after _manHien is set, because the header layout depends on whether home is the
        // current screen.
        RefreshStatusUi();
        // Result screens then get Phien and refreshable screens refresh, so a cached screen shows
        // current data when shown again.
        Than.Content = man;
        (man as IResultSink)?.Handle(Phien);
        (man as RefreshableScreen)?.Refresh();
    }

    /// <summary>
    /// Handler for Nhip. Only the visible screen receives Phien; hidden cached screens catch up in
    /// HienThiMan.
    /// </summary>
    private void CapNhatGiaoDien()
    {
        _replayControls.UpdateFromWindow(this);
        RefreshStatusUi();
        (ManHien as IResultSink)?.Handle(Phien);
    }

    internal void RefreshStatusUi()
    {
        var anh = Phien.CurrentSample;
        var bom = Phien.ActiveSession;
        CapNhatChip(bom, anh);
        ToolTip.SetTip(Chip, string.IsNullOrEmpty(Phien.TrangThai) ? null : Phien.TrangThai);
        string ten = anh != null ? VehicleInfoFormatter.VehicleTitle(anh) : StringTable.GetString9();
        // Without a vehicle title from the current sample, the header shows the session state:
        // none, running or stopped.
        if (ten.Length == 0)
            ten = bom == null ? StringTable.NoSessionText() : bom.DangChay ? StringTable.RunningText() : StringTable.StoppedText();
        // On home, a title with at least three parts shows as a bold name plus a detail line from
        // CarInfoParser; otherwise it shows as one plain line with the detail hidden.
        string[] phan = ten.Split(new[] { StringTable.GetString152() }, StringSplitOptions.None);
        if (_manHien == StringTable.TagHomeScreen() && phan.Length >= 3)
        {
            CarInfoParser.Split(anh, out string tenXe, out string chiTiet);
            CarNameText.Text = tenXe;
            CarNameText.FontWeight = FontWeight.Bold;
            CarNameText.Foreground = RenderHelpers.FindBrush(this, StringTable.BrushText());
            XeChiTiet.Text = chiTiet;
            XeChiTiet.IsVisible = true;
        }
        else
        {
            CarNameText.Text = ten;
            CarNameText.FontWeight = FontWeight.Normal;
            CarNameText.Foreground = RenderHelpers.FindBrush(this, StringTable.BrushSubText());
            XeChiTiet.IsVisible = false;
        }
        // && binds tighter than ||, so the button shows when TuKiemNutNgat is set, or when the
        // session can stop and has not been halted by hand.
        NutNgat.IsVisible = TuKiemNutNgat || RunChecks.CanStop(Phien.ActiveSession) && !Phien.NgatTay;
        // The count is added to the tab label only when the sample reports faults; zero or no
        // sample leaves the plain label.
        int soLoi = anh != null ? anh.SoLoi : 0;
        TabLoi.Text = StringTable.FaultCodesTabText()
            + (soLoi > 0 ? StringTable.GetString251() + soLoi.ToString() + StringTable.GetString8() : StringTable.GetString9());
    }

    /// <summary>
    /// One call returns both the text and a colour; any colour outside the three mapped values uses
    /// the idle brush.
    /// </summary>
    private void CapNhatChip(CaptureSession? bom, Measurement? anh)
    {
        ChipChu.Text = VehicleInfoFormatter.GetStatusMessage(bom != null, bom != null && bom.DangChay,
            bom != null && bom.ChayThu, anh, out IndicatorColor mau);
        string khoa = mau switch
        {
            IndicatorColor.Vang => StringTable.BrushYellow(),
            IndicatorColor.Xanh => StringTable.BrushGreen(),
            IndicatorColor.Diem => StringTable.BrushAccent(),
            _ => StringTable.BrushIdle(),
        };
        ChipCham.Fill = RenderHelpers.FindBrush(this, khoa);
    }

    /// <summary>
    /// Returns false while a session runs. Without apDung, only TestDuong and EpCheDo are set. Home
    /// and test screens are evicted so they rebuild under the new mode, and the current one is
    /// rebuilt at once.
    /// </summary>
    internal bool ApplyModeChange(bool cheDo, bool apDung = true)
    {
        if (Phien.ActiveSession != null && Phien.ActiveSession.DangChay) return false;
        if (apDung)
            DriveModeSettings.Apply(cheDo);
        else
        {
            DriveModeSettings.TestDuong = cheDo;
            DriveModeSettings.EpCheDo = true;
        }
        _man.Remove(StringTable.TagHomeScreen());
        _man.Remove(StringTable.TagTestScreen());
        if (_manHien == StringTable.TagHomeScreen() || _manHien == StringTable.TagTestScreen())
            HienThiMan(_manHien);
        return true;
    }

    internal async Task ConfirmStopAsync()
    {
        // CanStop and NgatTay are checked again before asking, so a second click does nothing.
        if (!RunChecks.CanStop(Phien.ActiveSession) || Phien.NgatTay) return;
        if (!await ConfirmDialog.ShowAsync(this, AppInfo.Name, UiResources.HoiNgat, null)) return;
        Phien.Halt();
        RefreshStatusUi();
    }

    internal void ToggleThemeVariant()
    {
        // Flips against the variant actually shown, so it also works when the app follows the
        // system theme.
        Application.Current!.RequestedThemeVariant =
            ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    internal void SetDarkTheme(bool toi)
    {
        Application.Current!.RequestedThemeVariant = toi ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>
    /// Dark mode draws the icon as a 2 px outline and light mode as a fill with no stroke. The
    /// header brushes are looked up once rather than bound, so RefreshStatusUi fetches them again
    /// for the new theme.
    /// </summary>
    private void CapNhatNut()
    {
        bool toi = ActualThemeVariant == ThemeVariant.Dark;
        ThemeIcon.Data = (Geometry?)this.FindResource(toi ? StringTable.IconThemeDark() : StringTable.IconThemeLight());
        var mau = RenderHelpers.FindBrush(this, StringTable.BrushText());
        ThemeIcon.Fill = toi ? null : mau;
        ThemeIcon.Stroke = toi ? mau : null;
        ThemeIcon.StrokeThickness = toi ? 2 : 0;
        RefreshStatusUi();
    }

    // Ghi nhật ký cùng mức dùng bộ nhớ của tiến trình rồi đóng cửa sổ
    private void GhiBoNhoRoiDong()
    {
        try
        {
            string tep = Settings.SettingsStore.Get(StringTable.KeyMemoryLog(), StringTable.DefaultMemoryLog());
            var p = Process.GetCurrentProcess();
            // StartupTrace.Dong is both the locked object and the joined lines, so they can't
            // change while being written.
            lock (StartupTrace.Dong)
            {
                File.AppendAllText(tep, string.Join(StringTable.GetString247(), StartupTrace.Dong)
                    + StringTable.MemoryLogWorkingSet() + (p.WorkingSet64 / 1048576).ToString()
                    + StringTable.MemoryLogPrivate() + (p.PrivateMemorySize64 / 1048576).ToString()
                    + Environment.NewLine);
            }
        }
        catch { }
        // File errors are ignored and the window still closes; posting at Background priority lets
        // pending UI work run first.
        Dispatcher.UIThread.Post(new Action(Close), DispatcherPriority.Background);
    }

    /// <summary>
    /// True only when Phien is not DangSong, no session runs, all four flash and regeneration flags
    /// are clear and TenDangGiu is empty.
    /// </summary>
    private bool CoTheCai()
    {
        if (Phien.DangSong) return false;
        if (Phien.ActiveSession != null && Phien.ActiveSession.DangChay) return false;
        if (RuntimeFlags.FlashDangMo || RuntimeFlags.FlashDangGhi
            || RuntimeFlags.RegenerationSession || RuntimeFlags.RegenerationCritical) return false;
        return RuntimeFlags.TenDangGiu.Length == 0;
    }

    /// <summary>
    /// Handler for DoiTrangThai. A new connection to a non-ChayThu session selects home, then a new
    /// Result selects start after a manual halt or update otherwise, then an error-count change may
    /// select start; a later selection overrides an earlier one.
    /// </summary>
    private void CapNhatTheoTrangThai()
    {
        RefreshStatusUi();
        (ManHien as RefreshableScreen)?.Refresh();
        if (Phien.IsConnected && !_daNoiTruoc && Phien.ActiveSession != null && !Phien.ActiveSession.ChayThu)
            SelectTab(StringTable.TagHomeScreen());
        _daNoiTruoc = Phien.IsConnected;
        if (Phien.Result != null && !ReferenceEquals(Phien.Result, _kqTruoc))
        {
            _kqTruoc = Phien.Result;
            SelectTab(Phien.NgatTay ? StringTable.TagStartScreen() : StringTable.TagUpdateScreen());
        }
        TuDongTabLoi();
    }

    /// <summary>
    /// When the open-link key is set, the link opens and the rest of startup is skipped; the
    /// located data directory is only the fallback for the start-folder value.
    /// </summary>
    private void KhoiTao()
    {
        if (Settings.SettingsStore.Has(StringTable.KeyOpenLink()))
        {
            LinkOpener.Open(this, Settings.SettingsStore.Get(StringTable.KeyOpenLink(), StringTable.DefaultOpenLink()));
            return;
        }
        StartupTrace.Log(StringTable.TraceOpened());
        RequestAnimationFrame(SauKhungHinhDau);
        if (Settings.SettingsStore.Has(StringTable.KeyStartFolder()))
            StartSessionFromFolder(Settings.SettingsStore.Get(StringTable.KeyStartFolder(), FindDataDirectory()), ReadNumericSetting());
    }

    private void SauKhungHinhDau(TimeSpan _)
    {
        StartupTrace.Log(StringTable.TraceFirstFrame());
        // When the memory-log key is set, the app records its memory use and closes right after
        // the first frame.
        if (Settings.SettingsStore.Has(StringTable.KeyMemoryLog()))
            GhiBoNhoRoiDong();
    }

    /// <summary>
    /// The session guard goes first, and only when it lets the close through is the monitor run
    /// ended. A running or failed save cancels the close and hands it to WaitMonitorClose; OS
    /// shutdown and an agreed discard skip that wait.
    /// </summary>
    private void MainWindow_Closing(object? s, WindowClosingEventArgs e)
    {
        if (HandleSessionCloseRequest(e)) return;
        Phien.Monitor.EndRun(StringTable.MonitorClosingNote(), null);
        if (e.CloseReason != WindowCloseReason.OSShutdown && !_discardMonitorOnClose)
        {
            if (Phien.Monitor.Saving || Phien.Monitor.SaveError != null)
            {
                e.Cancel = true;
                if (!_waitingMonitorClose) WaitMonitorClose();
                return;
            }
        }
        // Reached only when the close was not cancelled above.
        Phien.ShutdownSession();
    }
}
