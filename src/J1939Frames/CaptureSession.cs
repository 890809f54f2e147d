using System.Diagnostics;

namespace J1939Frames;

/// <summary>What a finished run leaves: its note, its report file and its folder.</summary>
internal sealed class SessionResult
{
    public string GhiChuGui = "";
    public string? BienBan;
    public string ThuMuc = "";
}

/// <summary>The state of a replay as the replay bar shows it.</summary>
internal sealed class ReplayState
{
    public bool Paused, Loading = true, Seeking, AtEnd;
    public double Speed = 1, DurationMs, PositionMs;
    public int SkippedRows;
    public List<Dashboard.TraceEntry> Events = new List<Dashboard.TraceEntry>();
}

/// <summary>One capture: a trial run or replay of a session folder, or a live adapter connection.</summary>
internal sealed class CaptureSession
{
    readonly object _gate = new object();
    readonly List<Action<SignalReading>> _restored = new List<Action<SignalReading>>();
    FrameDecoder? _dec;
    SessionFolderWriter? _writer;
    Thread? _thread;
    volatile bool _dung;
    DateTime _khungCuoi = DateTime.UtcNow;
    int _loiDoc;
    bool _ngatApi;
    // Replay: the frames of the log, the next one to decode and a seek waiting to be done.
    List<(Frame F, byte[] D)> _frames = new List<(Frame, byte[])>();
    int _next;
    double? _seek;

    public bool DangChay { get; private set; }
    public bool ChayThu { get; private set; }
    public bool DangXoaMa { get; private set; }
    public bool AdapterReadFailed { get; private set; }
    public DeviceInfo? VendorSong { get; private set; }
    public ReplayState? Replay { get; private set; }
    /// <summary>Engine speed and torque of the run, for the power and torque chart.</summary>
    public Dashboard.ChartSource Chart { get; private set; } = new Dashboard.ChartSource();
    /// <summary>The data position: ms from the first frame.</summary>
    public double MocPhatLaiMs { get; private set; }
    /// <summary>The folder of this run (written for a trial or live run; the replayed one for a replay).</summary>
    public string ThuMucPhien { get; private set; } = "";

    /// <summary>Session seconds after which a trial or live run ends.</summary>
    public double GhiGiayToiDa;
    /// <summary>The folder under which a run's session folder is written.</summary>
    public string GocKetQua = "";

    public Action<string>? TrangThai, ThatBai, KetNoiOk, VietThem;
    public Action<SessionResult>? PhienXong;
    /// <summary>The measurement after each rebuild of a replay's state.</summary>
    public event Action<Measurement>? CaKhung;

    public void AddReplayRestored(Action<SignalReading> handler) { lock (_restored) _restored.Add(handler); }
    public void RemoveReplayRestored(Action<SignalReading> handler) { lock (_restored) _restored.Remove(handler); }

    void Restored(SignalReading r)
    {
        Action<SignalReading>[] handlers;
        lock (_restored) handlers = _restored.ToArray();
        foreach (var h in handlers) h(r);
    }

    FrameDecoder NewDecoder(string id)
    {
        var dec = new FrameDecoder(id);
        var chart = Chart = new Dashboard.ChartSource();
        dec.Session.MauNhan += chart.Add;
        dec.Session.MauNhan += Restored;
        return dec;
    }

    public Measurement Snapshot()
    {
        lock (_gate)
        {
            var m = _dec?.Build(Replay != null ? MocPhatLaiMs : null, (DateTime.UtcNow - _khungCuoi).TotalSeconds) ?? new Measurement();
            m.LoiDoc = _loiDoc;
            return m;
        }
    }

    public Measurement SnapshotWithReplay(out ReplayState? replay)
    {
        replay = Replay;
        return Snapshot();
    }

    void Start(ThreadStart run)
    {
        DangChay = true;
        _thread = new Thread(run) { IsBackground = true, Name = nameof(CaptureSession) };
        _thread.Start();
    }

    /// <summary>Trial run: plays a session folder's frame log at real time × speed and records it as a new run.</summary>
    public void StartFolderReplay(string folder, double speed)
    {
        ChayThu = true;
        Start(() => RunTrial(folder, speed));
    }

    void RunTrial(string folder, double speed)
    {
        string note = Formatter.Localize("hết bản ghi", "end of recording");
        try
        {
            using var reader = File.OpenText(Path.Combine(folder, Resources.StringTable.GetString87()));
            var hub = new LogHub.FrameLogReader(reader.ReadLine());
            if (!hub.HopLe) throw new InvalidDataException(Formatter.Localize("Tệp khung không đúng dạng", "The frame log has no valid header"));
            Begin(Formatter.Localize("Đang chạy thử ", "Trial run of ") + Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)));
            var clock = Stopwatch.StartNew();
            double? dau = null;
            string? line;
            while (!_dung && (line = reader.ReadLine()) != null)
            {
                if (!hub.TryParseLine(line, out var f, out var d)) continue;
                dau ??= f.ThoiDiemMs;
                if (Limit(f.ThoiDiemMs - dau.Value)) { note = Formatter.Localize("đủ thời gian", "time limit reached"); break; }
                // Frames are paced by their own times, scaled by the speed.
                while (!_dung && clock.Elapsed.TotalMilliseconds < (f.ThoiDiemMs - dau.Value) / speed)
                    Thread.Sleep((int)Math.Clamp((f.ThoiDiemMs - dau.Value) / speed - clock.Elapsed.TotalMilliseconds, 1, 50));
                if (_dung) break;
                Feed(f, d);
            }
            if (_dung) note = Formatter.Localize("đã ngắt", "stopped");
            Finish(note);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Fail(e.Message);
        }
    }

    /// <summary>Opens the run's session folder and reports the run as started.</summary>
    void Begin(string status)
    {
        _writer = new SessionFolderWriter(GocKetQua);
        ThuMucPhien = _writer.Folder;
        lock (_gate)
        {
            _dec = NewDecoder(ThuMucPhien);
            _dec.CodeChanged += _writer.Code;
        }
        KetNoiOk?.Invoke(status);
    }

    bool Limit(double ms) => GhiGiayToiDa > 0 && ms >= GhiGiayToiDa * 1000;

    /// <summary>Decodes one frame of a trial or live run and writes it to the run's frame log.</summary>
    void Feed(Frame f, byte[] d)
    {
        lock (_gate)
        {
            _dec!.Decode(f, d);
            _khungCuoi = DateTime.UtcNow;
            MocPhatLaiMs = _dec.MocMs;
            _writer!.Frame(f);
        }
    }

    /// <summary>Ends a trial or live run: the report, the step list, then the result.</summary>
    void Finish(string note)
    {
        var m = Snapshot();
        var result = new SessionResult { GhiChuGui = note, ThuMuc = ThuMucPhien };
        try
        {
            lock (_gate) _writer!.Dispose();
            _writer!.Report(m);
            result.BienBan = _writer.ReportPath;
            VietThem?.Invoke(ThuMucPhien);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            result.GhiChuGui += " (" + e.Message + ")";
        }
        DangChay = false;
        PhienXong?.Invoke(result);
    }

    void Fail(string message)
    {
        // The folder may be what failed: closing it must not throw out of the worker thread.
        try { lock (_gate) _writer?.Dispose(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        DangChay = false;
        ThatBai?.Invoke(message);
    }

    /// <summary>Replay: loads a session folder and plays it with pause, speed and seek; it writes nothing.</summary>
    public void StartReplay(string folder, double speed)
    {
        ChayThu = true;
        ThuMucPhien = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        Replay = new ReplayState { Speed = speed };
        Start(() => RunReplay(speed));
    }

    void RunReplay(double speed)
    {
        var replay = Replay!;
        try
        {
            using (var reader = File.OpenText(Path.Combine(ThuMucPhien, Resources.StringTable.GetString87())))
            {
                var hub = new LogHub.FrameLogReader(reader.ReadLine());
                if (!hub.HopLe) throw new InvalidDataException(Formatter.Localize("Tệp khung không đúng dạng", "The frame log has no valid header"));
                string? line;
                while (!_dung && (line = reader.ReadLine()) != null)
                    if (hub.TryParseLine(line, out var f, out var d)) _frames.Add((f, d));
                    else if (line.Length > 0) replay.SkippedRows++;
            }
            var events = Dashboard.TraceReader.LoadEntries(ThuMucPhien, () => _dung);
            lock (_gate)
            {
                _dec = NewDecoder(ThuMucPhien);
                replay.Events = events.OrderBy(e => e.Milliseconds).ToList();
                replay.DurationMs = _frames.Count == 0 ? 0 : _frames[^1].F.ThoiDiemMs - _frames[0].F.ThoiDiemMs;
                replay.Loading = false;
            }
            KetNoiOk?.Invoke(Formatter.Localize("Đang phát lại ", "Replaying ") + Path.GetFileName(ThuMucPhien));
            var clock = Stopwatch.StartNew();
            while (!_dung)
            {
                double step = clock.Elapsed.TotalMilliseconds;
                clock.Restart();
                double? seek;
                lock (_gate) { seek = _seek; _seek = null; }
                if (seek is double target)
                {
                    var rebuilt = Rebuild(target);
                    if (rebuilt != null) CaKhung?.Invoke(rebuilt);
                }
                else lock (_gate)
                {
                    if (!replay.Paused && !replay.AtEnd)
                    {
                        MocPhatLaiMs = Math.Min(replay.DurationMs, MocPhatLaiMs + step * replay.Speed);
                        _next = Decode(_dec!, _next, MocPhatLaiMs);
                        // The end of the log pauses the replay at its end.
                        replay.AtEnd = _next >= _frames.Count;
                    }
                    replay.PositionMs = MocPhatLaiMs;
                }
                Thread.Sleep(20);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            replay.Loading = false;
            Fail(e.Message);
            return;
        }
        DangChay = false;
    }

    /// <summary>Decodes the frames from one index up to a position; returns the next index.</summary>
    int Decode(FrameDecoder dec, int next, double toMs)
    {
        for (; !_dung && next < _frames.Count && _frames[next].F.ThoiDiemMs - _frames[0].F.ThoiDiemMs <= toMs; next++)
        {
            dec.Decode(_frames[next].F, _frames[next].D);
            _khungCuoi = DateTime.UtcNow;
        }
        return next;
    }

    /// <summary>A seek rebuilds the state from the first frame up to the target, then takes its place.</summary>
    Measurement? Rebuild(double target)
    {
        var dec = NewDecoder(ThuMucPhien);
        int next = Decode(dec, 0, target);
        if (_dung) return null;
        lock (_gate)
        {
            _dec = dec;
            _next = next;
            MocPhatLaiMs = target;
            Replay!.AtEnd = next >= _frames.Count;
            Replay.Seeking = _seek != null;
            Replay.PositionMs = target;
            return dec.Build(target, 0);
        }
    }

    public void SetReplayPaused(bool paused)
    {
        var replay = Replay;
        if (replay == null) return;
        // Play at the end starts the replay again from its beginning.
        if (!paused && replay.AtEnd) SeekReplay(0);
        replay.Paused = paused;
    }

    public void SetReplaySpeed(double speed)
    {
        if (Replay != null && speed > 0) Replay.Speed = speed;
    }

    public void SeekReplay(double ms)
    {
        var replay = Replay;
        if (replay == null || replay.Loading) return;
        lock (_gate)
        {
            _seek = Math.Clamp(ms, 0, replay.DurationMs);
            replay.Seeking = true;
        }
    }

    /// <summary>Live run: connects to the vehicle adapter through its vendor library and records what it reads.</summary>
    public void ConnectLive(Alerts.VendorRecord? vendor, int deviceId, string? protocol)
    {
        ChayThu = false;
        Start(() => RunLive(vendor ?? Alerts.VendorRecord.FromSettings(), deviceId < 0 ? 1 : deviceId, protocol ?? "J1939:Baud=Auto"));
    }

    void RunLive(Alerts.VendorRecord? vendor, int deviceId, string protocol)
    {
        Alerts.ApiClient api;
        try { api = new Alerts.ApiClient(vendor ?? throw new DllNotFoundException(Formatter.Localize("Chưa cấu hình thư viện bộ giao tiếp", "No adapter library is configured"))); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or ArgumentException)
        {
            Fail(e.Message);
            return;
        }
        using (api)
        {
            short client = api.Connect((short)deviceId, protocol);
            if (client < 0 || client > 127) { Fail(api.ErrorText(client)); return; }
            var dev = new DeviceInfo { Vendor = vendor!, Api = api, ClientId = client, DeviceName = vendor!.Name, DeviceId = deviceId, ProtocolUsed = protocol };
            VendorSong = dev;
            string note = Formatter.Localize("đã ngắt", "stopped");
            try
            {
                Begin(Formatter.Localize("Đã kết nối ", "Connected to ") + dev.DeviceName);
                var roll = new TimestampRollover();
                var hoi = new PgnRequestScheduler();
                var buf = new byte[1796];
                double? dau = null;
                while (!_dung)
                {
                    short n = api.Read(client, buf);
                    if (n < 0)
                    {
                        // A read error ends the run with the adapter's message.
                        AdapterReadFailed = true;
                        _loiDoc = n;
                        string loi = api.ErrorText((short)-n);
                        lock (_gate) _writer!.Event(MocPhatLaiMs, "Mất kết nối", 0, dev.DeviceName, loi);
                        Disconnect(dev);
                        Fail(loi);
                        return;
                    }
                    if (n == 0 || !Alerts.ApiClient.Parse(buf, n, dev.SoKenhJ1939, out uint ts, out var f, out var d)) { Thread.Sleep(5); continue; }
                    f.ThoiDiemMs = roll.ToElapsedSeconds(ts, 1) * 1000;
                    dau ??= f.ThoiDiemMs;
                    if (Limit(f.ThoiDiemMs - dau.Value)) { note = Formatter.Localize("đủ thời gian", "time limit reached"); break; }
                    Feed(f, d);
                    hoi.Poll((f.ThoiDiemMs - dau.Value) / 1000, () => !DangXoaMa,
                        (pgn, dich) => { if (!Request(pgn, dich)) throw new IOException(Formatter.Localize("Bộ giao tiếp không gửi được", "The adapter did not send")); }, LogHub.Log);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Disconnect(dev);
                Fail(e.Message);
                return;
            }
            Disconnect(dev);
            Finish(note);
        }
    }

    /// <summary>Disconnects under the device's lock, so no send can reach a closed client.</summary>
    void Disconnect(DeviceInfo dev)
    {
        lock (dev)
        {
            _ngatApi = true;
            dev.Api.Disconnect(dev.ClientId);
        }
    }

    /// <summary>Sends a PGN request (59904) from the tool's address (249) through the adapter.</summary>
    bool Request(uint pgn, byte dich)
    {
        var dev = VendorSong;
        if (dev == null) return false;
        lock (dev) return !_ngatApi && dev.Api.Send(dev.ClientId, Alerts.ApiClient.Message(59904, 6, 249, dich, (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16))) == 0;
    }

    /// <summary>Sends the clear-codes request (DM11) to all in a live run; false when it can't be sent.</summary>
    public bool XoaMa()
    {
        if (ChayThu) return false;
        DangXoaMa = true;
        try { return Request(65235, 255); }
        finally { DangXoaMa = false; }
    }

    /// <summary>Asks the run to end; a trial or live run still writes its folder.</summary>
    public void Ngat() => _dung = true;

    public bool WaitForExit(int milliseconds) => _thread?.Join(milliseconds) ?? true;
}
