/*
 * Tracks up to six watched signal series and at most one engine-run recorder for the current
 * CaptureSession. Readings arrive through Deliver, which is subscribed only while a session is set
 * and either a series or an active run exists. A run starts through TryBeginRun and TryActivate,
 * and UpdateActiveRun ends it on stop, read fault, a stopped session or its deadline. EndRun moves
 * the active recorder to _last and saves it on a background task, and new runs are refused while
 * that save is pending or has failed. SetRecording switches sessions, ending any run and clearing
 * series; _gate guards series, recorder and subscription state.
 */
#pragma warning disable 1591

namespace App.Caching;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using J1939Frames;
using Dashboard;
using T = global::Resources.StringTable;

/// <summary>Watched signal series and engine-run captures for the current capture session.</summary>
internal sealed class RecordingMonitor
{
    public const int WatchLimit = 6;
    readonly object _gate = new();
    /// <summary>
    /// Keyed by the SignalReference built from a reading, so one signal can be watched only once.
    /// </summary>
    readonly Dictionary<SignalReference, SeriesBuffer> _series = new();
    CaptureSession? _bom;
    Action<SignalReading>? _receive;
    SessionRecorder? _active;
    SessionRecorder? _last;
    /// <summary>
    /// Only used by ResolvePlaybackMs when the session is in replay (ChayThu).
    /// </summary>
    double? _historyPlayhead;
    /// <summary>
    /// Starts as an already-completed task with a null result, so Saving is false and SaveError is
    /// null.
    /// </summary>
    Task<Exception?> _save = NoSave;
    static readonly Task<Exception?>
        NoSave = Task.FromResult<Exception?>(null);

    public bool Saving => !_save.IsCompleted;
    public Task WaitForSave => _save;
    /// <summary>
    /// The save task catches its own exception and returns it, so a failure shows up as a
    /// successful task with a non-null result.
    /// </summary>
    public Exception? SaveError => _save.IsCompletedSuccessfully ? _save.Result : null;
    public SessionRecorder? Last => _last;

    /// <summary>
    /// A session switch ends the capture and releases the delivery handler.
    /// </summary>
    public void SetRecording(CaptureSession? c)
    {
        // Setting the same session again does nothing and keeps the run.
        if (ReferenceEquals(_bom, c)) return;
        // EndRun is called before taking the lock because it locks on its own and starts the save;
        // with no time given it resolves one from the outgoing session.
        EndRun(T.SessionSwitchReason(), null);
        lock (_gate)
        {
            // Unsubscribes while _bom is still the old session, because Subscribe removes the
            // handler from _bom.
            Subscribe(false);
            _bom = c;
            _series.Clear();
            _historyPlayhead = null;
        }
    }

    /// <summary>
    /// Updates the history playhead; once samples are materialized, each watched
    /// series is refreshed and fed the new readings.
    /// </summary>
    public void ApplySamples(double? c, bool materialized, Snapshot? updates)
    {
        lock (_gate)
        {
            // The playhead is stored even when the samples are not materialized yet.
            _historyPlayhead = c;
            if (!materialized)
                return;
            // Each series is cleared and refilled only from readings in updates.
            foreach (var series in _series.Values)
                series.Reset();
            if (updates is not null)
                foreach (var x in updates.Readings)
                    if (_series.TryGetValue(new SignalReference(x), out var watched))
                        watched.Add(x);
        }
    }

    /// <summary>Virtual location for audit/display; playhead wins for replay.</summary>
    public double ResolvePlaybackMs(Measurement? c) =>
        c?.MocPhatLaiMs is { } replay ? replay :
        _bom?.ChayThu == true ? _historyPlayhead ?? Math.Max(c?.MocDuLieuMs ?? 0, _bom.MocPhatLaiMs) :
        c?.MocDuLieuMs ?? 0;

    /// <summary>
    /// Rejects a reading with no source, a non-finite time or one the predicate refuses; under the
    /// lock it then enforces WatchLimit and rejects a duplicate key.
    /// </summary>
    public bool TryAddSeries(SignalReading c, double? at = null, Func<SignalReading, bool>? ok = null)
    {
        // Non-finite timing cannot be ordered/indexed.
        if (c.Nguon is null || !double.IsFinite(c.ThoiDiemMs) || (ok is not null && !ok(c))) return false;
        var key = new SignalReference(c);
        var series = new SeriesBuffer(c, at, ok);
        lock (_gate)
        {
            if (_series.Count >= WatchLimit || !_series.TryAdd(key, series))
                return false;
            UpdateSubscription();
            return true;
        }
    }

    public SignalReference[] GetSeriesKeys()
    {
        lock (_gate) return _series.Keys.ToArray();
    }

    public void RemoveSeries(SignalReference c)
    {
        lock (_gate) { _series.Remove(c); UpdateSubscription(); }
    }

    public SeriesSnapshot[] GetSeriesWindows(double c, double d)
    {
        // Snapshots are taken under the lock; windows are built outside it.
        SeriesSlice[] series; lock (_gate) series = _series.Values.Select(static x => x.Snapshot()).ToArray();
        return series.Select(x => x.Build(c, d)).ToArray();
    }

    /// Reason a run cannot start yet, or null when it can.
    public static string? CheckReadiness(Measurement? c, bool dangChay) =>
        !dangChay ? T.NotRunningReason()
        : HasReadError(c) ? T.ReadFaultReason()
        : c?.VongQuay is { Rpm: { }, MocMauMs: { } mau, TuoiMauMs: { } tuoi } v
            && tuoi < 3000
            && c.MocDuLieuMs - mau < 3000
            && v.TrangThai != PowerState.ChuaXacDinh
            && c.DuLieuKenh is not null
        ? null : T.NoEngineDataReason();

    public bool TryBeginRun(Measurement? c, bool dangChay)
    {
        // _bom?.ChayThu != false rejects both a missing session and replay mode; a session folder
        // is also required.
        if (CheckReadiness(c, dangChay) is not null || _bom?.ChayThu != false || Saving || SaveError is not null || string.IsNullOrEmpty(_bom.ThuMucPhien)) return false;
        // Run limits are the recorder's sample limit and duration, and the start time comes from the resolved
        // playback time.
        return TryActivate(new SessionRecorder(_bom.ThuMucPhien, ResolvePlaybackMs(c), c!.VongQuay.TrangThai == PowerState.DaTat ? T.EngineOffLabel() : T.EngineRunningLabel(), SessionRecorder.SampleLimit, SessionRecorder.DurationSeconds));
    }

    /// <summary>
    /// Repeats the checks under the lock, since state may change after TryBeginRun's unlocked
    /// checks.
    /// </summary>
    bool TryActivate(SessionRecorder c)
    {
        lock (_gate)
        {
            if (_active is not null || _bom is null || _bom.ChayThu || Saving || SaveError is not null) return false;
            _active = c;
            UpdateSubscription();
            return true;
        }
    }

    public (bool Dangchep, int Mau, double NenAudit, Marker[] Dau)
        GetRunState()
    {
        lock (_gate)
        {
            // Reports the active run, or else the last finished one.
            var current = _active ?? _last;
            if (current is null) return (false, 0, 0, []);
            return (_active is not null, current.SampleCount, current.Start,
                [.. current.Markers]);
        }
    }

    public bool TryAddMarker(string c, Measurement? d)
    {
        lock (_gate) return _active?.AddMarker(ResolvePlaybackMs(d), c) == true;
    }

    public void UpdateActiveRun(Measurement c, bool stop)
    {
        if (_active is null) return;
        // Example for ResolvePlaybackMs in replay with no playhead: data time 500 and session
        // replay time 800 give 800.
        var at = ResolvePlaybackMs(c);
        if (stop) { EndRun(T.StopReason(), at); return; }
        if (HasReadError(c) || _bom?.AdapterReadFailed == true) { EndRun(T.FaultReason(), at); return; }
        if (_bom?.DangChay != true || _bom.VendorSong is null) { EndRun(T.StopReason(), at); return; }
        // A run past its deadline closes at Deadline rather than at the current time.
        lock (_gate) if (_active is { EndReason: null } && at >= _active.Deadline)
                _active.CloseAt(_active.Deadline, T.DeadlineReason());
        if (_active?.EndReason is { } reason) EndRun(reason, at);
    }

    static bool HasReadError(Measurement? c) => c is not null && LogHub.IsReadFault((short)c.LoiDoc);

    public void EndRun(string c, double? d = null)
    {
        // Checked without the lock first as a fast path, then again under the lock.
        if (_active is null) return;
        var at = d ?? ResolvePlaybackMs(_bom?.Snapshot());
        lock (_gate)
        {
            if (_active is null) return;
            _last = _active; _active = null;
            _last.CloseAt(at, c);
            UpdateSubscription();
        }
        // Saving starts outside the lock.
        StartSave();
    }

    /// Retry after a save fault.
    public void RetrySave()
    {
        // Only restarts when the last save failed.
        if (_last is not null && SaveError is not null) StartSave();
    }

    void StartSave()
    {
        var capture = _last;
        // Captures _last now, so a later EndRun replacing it does not change what this task saves.
        _save = Task.Run(() => { try { capture!.Save(); return null; } catch (Exception e) { return e; } });
    }

    void UpdateSubscription() => Subscribe(_bom is not null && (_series.Count > 0 || _active is not null));

    /// Register or unregister delivery to the current capture session.
    void Subscribe(bool add)
    {
        // Nothing to do when the subscription is already in the requested state.
        if (add == (_receive is not null)) return;
        if (add)
        {
            var source = _bom!;
            // The closure captures the session, so Deliver can drop readings from a session that
            // has since been replaced.
            _receive = at => Deliver(source, at);
            source.AddReplayRestored(_receive);
            return;
        }
        _bom!.RemoveReplayRestored(_receive!);
        _receive = null;
    }

    void Deliver(CaptureSession c, SignalReading at)
    {
        if (!double.IsFinite(at.ThoiDiemMs)) return;
        // A reading from a session other than the current one is ignored.
        lock (_gate)
        {
            // Example for CheckReadiness: sample age 2500 ms, data time 10000 and sample time 6500
            // give a gap of 3500, which is not under 3000, so the no-engine-data reason is
            // returned.
            if (!ReferenceEquals(c, _bom)) return;
            _active?.Record(at);
            // A reading reaches both the active run and its matching watched series, if any.
            if (_series.Count > 0 && _series.TryGetValue(new SignalReference(at), out var s)) s.Add(at);
        }
    }
}
