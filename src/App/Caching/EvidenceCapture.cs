/*
 * Finds the single controller at source address 49 in a snapshot's current session and checks a
 * vehicle profile against one fixed configuration. Evaluate filters the snapshot's sources into
 * candidates and endpoints, and DetermineStatus turns the vehicle fields and endpoint count into a
 * SensorStatus. Only when exactly one endpoint exists and the vehicle fields all match is a source
 * chosen. Each expected signal in the chosen list then takes the newest matching reading at or
 * before the requested time and classifies its freshness. Without a chosen source every row stays
 * unobserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alerts;
using J1939Frames;
using Resources;

namespace App.Caching;

/// Ground truth for one W900 + CECU3 evidence session.
internal static class EvidenceCapture
{
    public const string CauHinh = "Kenworth W900 2019 · PACCAR CECU3-NAMUX3";

    public const string GioiHan =
        "Offline evidence for one configuration. Hardware, software and connector "
        + "pins are unverified.";

    /// <summary>
    /// Every candidate source, and every reading matched against one, must carry this address.
    /// </summary>
    const int DiaChiCecu = 49;
    /// <summary>
    /// Compared case-insensitively against only the first two '*'-separated segments of a component
    /// ID, each trimmed, so further segments do not matter.
    /// </summary>
    const string Component = "PACCR*CECU3-NAMUX3";

    /// Each expectation is taxonomy-backed: 65271 SPN 168/158 and 65265 SPN 70/596/597/976 and 65198
    /// SPN1087/1088.
    static readonly SignalSource[] NguonCabin =
    [
        new(65271, 168, "Điện áp ắc quy", "V", 3000),
        new(65271, 158, "Điện áp tích hợp", "V", 3000)
    ];

    /// <summary>
    /// ToiDaMs is the maximum age in milliseconds handed to the freshness classifier: 500 for the
    /// 65265 entries and 3000 for the 65198 entries.
    /// </summary>
    static readonly SignalSource[] PhanhCruisePto =
    [
        new(65265, 70, "Đèn đỗ", "", 500),
        new(65265, 597, "Công tắc đạp ga", "", 500),
        new(65265, 596, "Công tắc phanh", "", 500),
        new(65265, 976, "Công tắc brake pedal 2", "", 500),
        new(65198, 1087, "Công tắc PTO", "trạng thái", 3000),
        new(65198, 1088, "Công tắc speed-cruise", "trạng thái", 3000)
    ];

    /// <summary>
    /// One expected signal, keyed by PGN and SPN, with a display name, unit and maximum reading
    /// age.
    /// </summary>
    internal sealed class SignalSource(int pgn, int spn, string ten, string donVi, int toiDaMs)
    {
        public readonly int Pgn = pgn;
        public readonly int Spn = spn;
        public readonly string Ten = ten;
        public readonly string DonVi = donVi;
        public readonly int ToiDaMs = toiDaMs;
        public string Nhan => UnitFormatter.FormatSignal(Ten);
        /// <summary>
        /// A reading matches only when the source itself qualifies (channel set, address 49,
        /// required protocol, CECU component) and the reading's own source agrees on protocol,
        /// channel, address and Name, is in the same session, and also has a CECU component ID. The
        /// two component IDs may differ in spacing, case or trailing segments, since both go only
        /// through IsCecuComponent.
        /// </summary>
        public bool Matches(SignalReading reading, EcuIdentity? source) => source is { Kenh: not null } && source.Address == DiaChiCecu
            && source.GiaoThuc == StringTable.GetString153() && EvidenceCapture.IsCecuComponent(source.ComponentId)
            && reading.Nguon is not null && reading.Pgn == Pgn && reading.Spn == Spn && reading.MaPhien == source.MaPhien
            && reading.Nguon.GiaoThuc == source.GiaoThuc && reading.Nguon.Kenh == source.Kenh
            && reading.Nguon.Address == source.Address && reading.Nguon.Name == source.Name
            && EvidenceCapture.IsCecuComponent(reading.Nguon.ComponentId);
    }

    /// <summary>
    /// One output row: the expected signal, the reading picked for it, or null when none matched,
    /// and its validity.
    /// </summary>
    internal sealed class CaptureRow(SignalSource tin, SignalReading? mau, ReadingValidity trangThai)
    {
        public readonly SignalSource Tin = tin;
        public readonly SignalReading? Mau = mau;
        public readonly ReadingValidity TrangThai = trangThai;
    }

    internal sealed class CaptureResult
    {
        public readonly SensorStatus PhamVi;
        public readonly EcuIdentity? Nguon;
        public readonly IReadOnlyList<CaptureRow> Dong;
        internal CaptureResult(SensorStatus phamVi, EcuIdentity? nguon, CaptureRow[] dong)
        {
            PhamVi = phamVi;
            Nguon = nguon;
            // Dong wraps the passed array read-only, so callers cannot replace rows through the
            // list.
            Dong = Array.AsReadOnly(dong);
        }
    }

    /// Unknown endpoints stay unresolved; a different non-empty vehicle field selects a different
    /// configuration instead of weakening the match.
    public static CaptureResult Evaluate(Snapshot? snapshot, VehicleProfile? vehicle, ControlFunction function, double atMs)
    {
        // Candidates come only from the snapshot's own session, protocol and address 49; a null
        // snapshot gives an empty array instead of null.
        EcuIdentity[] candidates = snapshot?.Nguon.Where(x => x.MaPhien == snapshot.MaPhien
            && x.GiaoThuc == StringTable.GetString153() && x.Address == DiaChiCecu).ToArray() ?? [];
        // Endpoints are candidates that also have a channel and a CECU component ID; their count
        // drives the status.
        EcuIdentity[] endpoints = candidates.Where(x => x.Kenh is not null && IsCecuComponent(x.ComponentId)).ToArray();
        SensorStatus status = DetermineStatus(vehicle, candidates, endpoints.Length);
        // ThiDiemOffline is returned only for exactly one endpoint, so endpoints[0] is always
        // present here; every other status leaves the source null.
        EcuIdentity? source = status == SensorStatus.ThiDiemOffline ? endpoints[0] : null;
        // A function equal to zero selects the two cabin voltage signals; any other value selects
        // the six brake, cruise and PTO signals.
        CaptureRow[] rows = (function == 0 ? NguonCabin : PhanhCruisePto).Select(signal =>
        {
            // The newest matching reading at or before atMs wins.
            if (source is not null)
                foreach (SignalReading reading in snapshot!.Readings.OrderByDescending(x => x.ThoiDiemMs))
                    if (reading.ThoiDiemMs <= atMs && signal.Matches(reading, source))
                        return new CaptureRow(signal, reading, ClassifyReading(reading, atMs, signal.ToiDaMs));
            // Reached when no source was chosen or no reading qualified.
            return new CaptureRow(signal, null, ReadingValidity.ChuaQuanSat);
        }).ToArray();
        return new CaptureResult(status, source, rows);
    }

    /// <summary>
    /// The checks run in order: any non-empty field that differs from its expected string gives
    /// KhacCauHinh; any missing field gives ChuaXacDinh; then two or more endpoints give NhieuKenh
    /// and exactly one gives ThiDiemOffline. With no endpoints, a candidate carrying a non-blank,
    /// non-CECU component ID gives KhacCauHinh, otherwise ChuaXacDinh.
    /// </summary>
    static SensorStatus DetermineStatus(VehicleProfile? vehicle, EcuIdentity[] candidates, int endpointCount)
    {
        string? make = vehicle?.Hang?.Trim();
        // Series stands in for the model only when Model is null or whitespace.
        string? model = string.IsNullOrWhiteSpace(vehicle?.Model) ? vehicle?.Series?.Trim() : vehicle!.Model!.Trim();
        string? year = vehicle?.Nam?.Trim();
        return Differs(make, "Belsanex") || Differs(model, "Mirovia_Technician") || Differs(year, "2019")
            ? SensorStatus.KhacCauHinh
            : string.IsNullOrEmpty(make) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(year)
                ? SensorStatus.ChuaXacDinh
                : endpointCount > 1 ? SensorStatus.NhieuKenh
                : endpointCount == 1 ? SensorStatus.ThiDiemOffline
                : candidates.Any(x => !string.IsNullOrWhiteSpace(x.ComponentId) && !IsCecuComponent(x.ComponentId))
                    ? SensorStatus.KhacCauHinh
                    : SensorStatus.ChuaXacDinh;
    }

    /// <summary>
    /// Null or empty counts as not differing, and the comparison ignores case, so a trimmed value
    /// such as "2019" matches and an empty year falls through to ChuaXacDinh.
    /// </summary>
    static bool Differs(string? actual, string expected) => !string.IsNullOrEmpty(actual)
        && !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);

    /// Delegates to the shared J1939-71 state classifier.
    static ReadingValidity ClassifyReading(SignalReading reading, double atMs, int maxAgeMs) => reading.Classify(atMs, maxAgeMs) switch
    {
        DataFreshness.Tot => ReadingValidity.CoMau, DataFreshness.Cu => ReadingValidity.Cu, _ => ReadingValidity.KhongHopLe
    };

    /// <summary>
    /// Fewer than two segments never match. For example, padding the two segments with spaces and
    /// adding a third segment still matches, because only the trimmed first two segments are joined
    /// with '*' and compared.
    /// </summary>
    static bool IsCecuComponent(string? componentId) => !string.IsNullOrWhiteSpace(componentId)
        && componentId.Split('*') is { Length: >= 2 } parts
        && parts[0].Trim() + '*' + parts[1].Trim() is { } key
        && string.Equals(key, Component, StringComparison.OrdinalIgnoreCase);
}
