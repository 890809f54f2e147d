/*
 * Runs one capture session at a time for the dashboard. StartLive, TryStartReplay and
 * Launch/StartFresh each pass CanStart, and then PrepareSession stops any running session, reloads
 * the step options and builds a new CaptureSession with its callbacks wired up. After that the
 * session is started along with a 100 ms UI timer. Session callbacks are posted to the UI thread
 * and do nothing once ActiveSession has been replaced. On each tick ProcessFrame takes a snapshot,
 * feeds the RecordingMonitor, advances the test run on live sessions and raises Nhip, while status
 * changes raise DoiTrangThai.
 */
using System;
using System.IO;
using Avalonia.Threading;
using J1939Frames;
using Alerts;
using App.Caching;
using Resources;

namespace Dashboard;

sealed class SessionController
{
    /// <summary>
    /// The events start with empty handlers, so they can be raised without null checks even when no
    /// one subscribes.
    /// </summary>
    public event System.Action Nhip = () => { }, DoiTrangThai = () => { };
    readonly DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Set once the test run has reported Xong for at least 2 seconds of session time; after that
    /// ProcessFrame stops advancing the analyzer.
    /// </summary>
    bool _xongTest;
    /// <summary>
    /// The session second at which Xong was first seen, or -1 if it has not been seen yet.
    /// </summary>
    double _xongLuc = -1;
    /// <summary>
    /// Set when Close stops a replay, so a late KetNoiOk from that replay does not mark it as
    /// connected.
    /// </summary>
    bool _dongReplay;
    /// <summary>
    /// Created the first time the clear-codes flow starts, and reused after that.
    /// </summary>
    SessionView _uiBuoc;

    public SessionController()
    {
        _timer.Tick += OnTimerTick;
    }

    public CaptureSession ActiveSession { get; private set; }

    public bool DangDong { get; private set; }

    public void BeginClose()
    {
        // DangDong is set before Close, so CanStart refuses new sessions and the failure callback
        // and MonitorLive treat the shutdown as deliberate.
        DangDong = true;
        Close();
    }

    internal void ResetClosing()
    {
        DangDong = false;
    }

    bool CanStart()
    {
        // A new session is refused while closing or while the current one is still running, and
        // the status says why.
        if (DangDong || ActiveSession is { DangChay: true })
        {
            SetStatus(StringTable.AlreadyRunning());
            return false;
        }
        return true;
    }

    public StepList Options { get; private set; }

    public TestRun Analyzer { get; private set; }

    public Measurement CurrentSample { get; private set; }

    public string Nguon { get; private set; }

    public SessionResult Result { get; private set; }

    public bool IsConnected { get; private set; }

    public double Speed { get; private set; }

    public bool XemReplay { get; private set; }

    public bool DangXemReplay => XemReplay && (ActiveSession?.DangChay ?? false);

    public ReplayState ReplayHien { get; private set; }

    public int ErrorCount { get; private set; }

    public RecordingMonitor Monitor { get; } = new RecordingMonitor();

    public string TrangThai { get; private set; } = StringTable.GetString9();

    /// <summary>
    /// Read from settings, falling back to a folder under the application base directory.
    /// </summary>
    public static string ThuMucPhien => Settings.SettingsStore.Get(StringTable.SessionFolderKey(),
        Path.Combine(System.AppContext.BaseDirectory, StringTable.SessionFolderName()));

    public void StartLive(string source, double speed)
    {
        if (!CanStart()) return;
        // Uses the non-replay setup, so the session folder is created and data is appended to
        // StepStore, even though the source is started as a folder replay.
        PrepareSession(source, speed, false);
        ActiveSession.StartFolderReplay(source, speed);
        _timer.Start();
    }

    public bool TryStartReplay(string source, double speed)
    {
        if (!CanStart()) return false;
        // Replay is refused while any of these runtime flags shows activity. The check comes
        // before PrepareSession, so the running session is left untouched.
        if (RuntimeFlags.FlashDangMo || RuntimeFlags.FlashDangGhi
            || RuntimeFlags.RegenerationSession || RuntimeFlags.RegenerationCritical
            || RuntimeFlags.TenDangGiu.Length != 0)
        {
            SetStatus(Formatter.Join(StringTable.ReplayBlockedStart(),
                  StringTable.ReplayBlockedEnd()));
            return false;
        }
        PrepareSession(source, speed, true);
        ActiveSession.StartReplay(source, speed);
        _timer.Start();
        return true;
    }

    public void Launch()
    {
        if (!LaunchGate.DuocChay)
        {
            TrangThai = StringTable.HostNotRunning();
            DoiTrangThai();
            return;
        }
        StartFresh();
    }

    internal void StartFresh()
    {
        if (!CanStart()) return;
        // Checked again because StartFresh is internal and can be called without going through
        // Launch.
        if (!LaunchGate.DuocChay)
        {
            TrangThai = StringTable.HostRequired();
            DoiTrangThai();
            return;
        }
        PrepareSession(StringTable.LiveSourceName(), 1.0);
        ActiveSession.ConnectLive(null, -1, null);
        _timer.Start();
    }

    public bool DangSong => ActiveSession is { ChayThu: false, DangChay: true };

    internal void SetStatus(string text)
    {
        TrangThai = text ?? StringTable.GetString9();
        DoiTrangThai();
    }

    private void PrepareSession(string source, double speed, bool replayView = false)
    {
        // The old session is stopped first, waiting up to 5 s, before any per-session state is
        // reset and ActiveSession is replaced.
        ShutdownSession();
        Options = StepStore.Load();
        Analyzer = new TestRun(Options);
        _xongTest = false;
        _xongLuc = -1;
        Result = null;
        IsConnected = false;
        NgatTay = false;
        XemReplay = replayView;
        ReplayHien = null;
        _dongReplay = false;
        if (!replayView)
        {
            Directory.CreateDirectory(ThuMucPhien);
        }
        Nguon = source;
        Speed = speed;
        ActiveSession = new CaptureSession
        {
            GhiGiayToiDa = Options.GhiGiayToiDa,
            GocKetQua = ThuMucPhien,
        };
        Monitor.SetRecording(ActiveSession);
        CurrentSample = null;
        // Captures this session's options, so appended data keeps using them after a later
        // PrepareSession replaces Options.
        var kb = Options;
        if (!replayView)
        {
            ActiveSession.VietThem = d => StepStore.Append(d, kb);
        }
        // Each callback compares this captured session with ActiveSession and returns when a newer
        // session has taken over.
        var bomNay = ActiveSession;
        if (replayView)
        {
            // Subscribed only in replay view. Unlike the other callbacks, it is not posted to the
            // UI thread.
            ActiveSession.CaKhung += c =>
            {
                if (ActiveSession != bomNay)
                    return;
                Monitor.ApplySamples(null, true, c.DuLieuKenh);
            };
        }
        ActiveSession.TrangThai = s => Dispatcher.UIThread.Post(() =>
        {
            if (ActiveSession != bomNay)
                return;
            TrangThai = s;
            DoiTrangThai();
        });
        ActiveSession.ThatBai = s => Dispatcher.UIThread.Post(() =>
        {
            if (ActiveSession != bomNay)
                return;
            // Rớt giữa phiên: vẫn để trạng thái sống lại lúc vừa nối.
            Monitor.EndRun(IsConnected && !NgatTay && !DangDong
                        ? StringTable.LiveText() : StringTable.DashText(), null);
            TrangThai = StringTable.ConnectionFailed() + s;
            // Only failures after a connection was made are counted, so failed connection attempts
            // leave ErrorCount unchanged.
            if (IsConnected) ErrorCount++;
            DoiTrangThai();
        });
        ActiveSession.KetNoiOk = s => Dispatcher.UIThread.Post(() =>
        {
            if (ActiveSession != bomNay || (replayView && _dongReplay))
                return;
            TrangThai = s;
            IsConnected = true;
            if (!replayView)
            {
                // Only live sessions start the analyzer at step 0, which matches ProcessFrame
                // skipping it in replay view.
                Analyzer.Begin(0);
            }
            DoiTrangThai();
        });
        ActiveSession.PhienXong = kqq => Dispatcher.UIThread.Post(() =>
        {
            if (ActiveSession != bomNay)
                return;
            // A final snapshot goes to the monitor before EndRun, so the run closes with the
            // session's last data.
            Monitor.UpdateActiveRun(bomNay.Snapshot(), NgatTay || DangDong);
            // Tắt tay hay tắt do chạy đủ giây: không còn "SỐNG".
            Monitor.EndRun(StringTable.DashText(), null);
            Result = kqq;
            // A manual halt shows DaNgat. Otherwise the status shows the finish text with
            // GhiChuGui and BienBan, or ThuMuc when BienBan is null.
            TrangThai = NgatTay ? UiResources.DaNgat
                : StringTable.SessionFinished() + kqq.GhiChuGui + StringTable.GetString152() + (kqq.BienBan ?? kqq.ThuMuc);
            DoiTrangThai();
        });
    }

    public void Close()
    {
        // The monitor run is ended even when no session is running; the session itself is stopped
        // only if it is running.
        Monitor.EndRun(StringTable.DashText(), null);
        var bom = ActiveSession;
        if (bom is { DangChay: true })
        {
            if (XemReplay)
                _dongReplay = true;
            bom.Ngat();
        }
    }

    internal bool MonitorLive =>
        IsConnected && DangSong && !DangDong && !NgatTay
        && ActiveSession!.VendorSong != null && LaunchGate.DuocChay
        && RuntimeFlags.IsReady()
        && !RuntimeFlags.FlashDangMo && !RuntimeFlags.RegenerationSession && !RuntimeFlags.RegenerationCritical
        && !ActiveSession.DangXoaMa;

    public bool NgatTay { get; private set; }

    public void Halt()
    {
        // Returns early when nothing is running or a halt is already under way, so repeated calls
        // stop the session only once. NgatTay is set before Ngat so the session's end callbacks
        // see a manual stop.
        if (!RunChecks.IsRunning(ActiveSession) || NgatTay) return;
        NgatTay = true;
        Monitor.EndRun(StringTable.DashText(), null);
        TrangThai = UiResources.DangNgat;
        DoiTrangThai();
        ActiveSession!.Ngat();
    }

    public void ShutdownSession()
    {
        var bom = ActiveSession;
        if (bom is { DangChay: true })
        {
            bom.Ngat();
            bom.WaitForExit(5_000);
        }
    }

    void ProcessFrame()
    {
        if (ActiveSession == null) return;
        ReplayState? frameOut = null;
        // Replay view also takes the replay position, and its speed replaces Speed.
        var sample = XemReplay ? ActiveSession.SnapshotWithReplay(out frameOut)
                          : ActiveSession.Snapshot();
        CurrentSample = sample;
        Monitor.UpdateActiveRun(sample, NgatTay || DangDong);
        if (XemReplay)
        {
            ReplayHien = frameOut;
            if (frameOut != null)
                Speed = frameOut.Speed;
            // When a replay finishes, the timer stops and the connection flag clears; live
            // sessions keep ticking.
            if (!ActiveSession.DangChay)
            {
                _timer.Stop();
                IsConnected = false;
                DoiTrangThai();
            }
        }
        // The analyzer advances only for a connected live session that is not yet done and has a
        // position of 0 or more.
        if (!XemReplay && IsConnected && !_xongTest && Analyzer != null
            && Analyzer.ViTri >= 0)
        {
            Analyzer.Advance((sample.GiayPhien), sample.Gt);
            if (Analyzer.ThongBao != null)
            {
                LogHub.Log(StringTable.MapOpened() + Analyzer.ThongBao);
                Analyzer.ThongBao = null;
            }
            if (Analyzer.CanKhoiDongXoa)
            {
                Analyzer.CanKhoiDongXoa = false;
                // The clear-codes flow starts once per request because the flag is cleared first.
                ClearCodesFlow.Start(ActiveSession, Analyzer, _uiBuoc ??= new SessionView(this));
            }
            if (Analyzer.Xong)
            {
                // For example, if Xong is first seen at second 30.4, a tick at 32.4 gives a
                // difference of 2 and sets _xongTest, which takes about 20 ticks at 100 ms.
                if (_xongLuc < 0) _xongLuc = sample.GiayPhien;
                if ((sample.GiayPhien) - _xongLuc >= 2)
                    _xongTest = true;
            }
        }
        Nhip();
    }

    public double Giay => CurrentSample?.GiayPhien ?? 0;

    void OnTimerTick(object? sender, EventArgs e)
    {
        ErrorReporter.RunGuarded(ProcessFrame, StringTable.FrameTaskName());
    }

    /// <summary>
    /// Adapts the controller for ClearCodesFlow: hint text becomes the status, the level is the
    /// current session second (0 without a session), and callbacks are posted to the UI thread.
    /// HintEnabled and Refresh do nothing.
    /// </summary>
    private sealed class SessionView : IHintView
    {
        private readonly SessionController _owner;

        public SessionView(SessionController owner)
        {
            _owner = owner;
        }

        public bool HintEnabled
        {
            set { }
        }

        public string HintText
        {
            set
            {
                _owner.TrangThai = value;
                _owner.DoiTrangThai();
            }
        }

        public double GetLevel()
        {
            if (_owner.ActiveSession == null) return 0;
            return _owner.ActiveSession.Snapshot().GiayPhien;
        }

        public void SetCallback(Action action)
        {
            Dispatcher.UIThread.Post(action);
        }

        public void Refresh()
        {
        }
    }
}
