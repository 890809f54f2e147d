namespace J1939Frames;

/// <summary>What a finished run leaves: its note, its report file and its folder.</summary>
internal sealed class SessionResult
{
    public string GhiChuGui = "";
    public string? BienBan;
    public string ThuMuc = "";
}

/// <summary>The state of a replay as the replay bar shows it.</summary>
internal sealed class Replay2
{
    public bool Paused, Loading, Seeking, AtEnd;
    public double Speed = 1, DurationMs, PositionMs;
    public int SkippedRows;
    public List<Dashboard.TraceEntry> Events = new List<Dashboard.TraceEntry>();
}

/// <summary>One capture: a trial run or replay of a session folder, or a live adapter connection.</summary>
internal sealed class CaptureSession
{
    readonly List<Action<SignalReading>> _restored = new List<Action<SignalReading>>();
    Measurement _anh = new Measurement();

    public bool DangChay { get; private set; }
    public bool ChayThu { get; private set; }
    public bool DangXoaMa { get; private set; }
    public bool AdapterReadFailed { get; private set; }
    public DeviceInfo? VendorSong { get; private set; }
    public Replay2? Replay { get; private set; }
    public double MocPhatLaiMs { get; private set; }
    public string ThuMucPhien { get; private set; } = "";

    /// <summary>Seconds after which a trial or live run ends.</summary>
    public double GhiGiayToiDa;
    /// <summary>The folder under which a run's session folder is written.</summary>
    public string GocKetQua = "";

    public Action<string>? TrangThai, ThatBai, KetNoiOk, VietThem;
    public Action<SessionResult>? PhienXong;
    public event Action<Measurement>? CaKhung;

    public void AddReplayRestored(Action<SignalReading> handler) { lock (_restored) _restored.Add(handler); }
    public void RemoveReplayRestored(Action<SignalReading> handler) { lock (_restored) _restored.Remove(handler); }

    public Measurement Snapshot() => _anh;
    public Measurement CurrentMeasurement() => _anh;

    public Measurement SnapshotWithReplay(out Replay2? replay)
    {
        replay = Replay;
        return _anh;
    }

    public void StartFolderReplay(string folder, double speed) { }

    public void StartReplay(string folder, double speed) { }

    public void ConnectLive(Alerts.VendorRecord? vendor, int deviceId, string? protocol) { }

    public void SetReplayPaused(bool paused) { }

    public void SetReplaySpeed(double speed) { }

    public void SeekReplay(double ms) { }

    public void Stop() => Ngat();

    public void Ngat() { }

    public bool WaitForExit(int milliseconds) => !DangChay;
}
