/*
 * Turns raw J1939 frames into signal readings, per-source ECU records, active and stored code
 * lists and freeze frames. Decode counts each frame against its sender and passes it to the
 * J1939Session. It then routes the frame: a transport announcement opens a reassembly, data
 * packets fill that reassembly, and every other frame goes to Message. A finished reassembly also
 * goes to Message. Message reads the table's SPNs and the identity and diagnostic PGNs into the
 * records, and raises CodeChanged when the DM1 list changes. Build reads the session snapshot and
 * these records into a Measurement, and state builds up over every Decode call.
 */
using System.Text;

namespace J1939Frames;

/// <summary>
/// Decodes J1939 frames: transport-protocol reassembly, the SPNs of the table below (J1939-71
/// positions and scaling), identities, DM1/DM2 codes, DM4 freeze frames and acknowledgements.
/// </summary>
internal sealed class FrameDecoder
{
    /// <summary>
    /// Signal names used both in the table and by Build, which finds engine speed among the
    /// readings by this name.
    /// </summary>
    internal const string EngineSpeed = "Engine speed", ActualTorque = "Actual engine percent torque",
        ReferenceTorque = "Engine reference torque";

    /// <summary>One SPN: its PGN, number, name, unit, first byte, first bit, bit length, scale and offset.</summary>
    internal readonly record struct Spn(int Pgn, int Number, string Name, string Unit, int Byte, int Bit, int Bits, double Scale, double Offset);

    /// <summary>
    /// Each SPN is read from its byte and bit position and then scaled. Engine speed takes bytes 3
    /// to 4 of PGN 61444, so a raw 8000 × 0.125 gives 1000 rpm. Coolant temperature takes byte 0 of
    /// PGN 65262, so a raw 130 − 40 gives 90 °C.
    /// </summary>
    internal static readonly Spn[] Table =
    [
        new(61444, 899, "Engine torque mode", "", 0, 0, 4, 1, 0),
        new(61444, 512, "Driver's demand engine percent torque", "%", 1, 0, 8, 1, -125),
        new(61444, 513, ActualTorque, "%", 2, 0, 8, 1, -125),
        new(61444, 190, EngineSpeed, "rpm", 3, 0, 16, 0.125, 0),
        new(61443, 91, Resources.StringTable.GetString97(), "%", 1, 0, 8, 0.4, 0),
        new(61443, 92, Resources.StringTable.GetString95(), "%", 2, 0, 8, 1, 0),
        new(61445, 524, Alerts.TransmissionFormatter.SelectedGear, "", 0, 0, 8, 1, -125),
        new(61445, 523, Alerts.TransmissionFormatter.CurrentGear, "", 3, 0, 8, 1, -125),
        new(65251, 544, ReferenceTorque, "Nm", 19, 0, 16, 1, 0),
        new(65262, 110, "Engine coolant temperature", "°C", 0, 0, 8, 1, -40),
        new(65262, 174, "Engine fuel temperature", "°C", 1, 0, 8, 1, -40),
        new(65262, 175, "Engine oil temperature", "°C", 2, 0, 16, 0.03125, -273),
        new(65263, 94, "Fuel delivery pressure", "kPa", 0, 0, 8, 4, 0),
        new(65263, 98, "Engine oil level", "%", 2, 0, 8, 0.4, 0),
        new(65263, 100, "Engine oil pressure", "kPa", 3, 0, 8, 4, 0),
        new(65263, 111, "Engine coolant level", "%", 7, 0, 8, 0.4, 0),
        new(65265, 70, "Parking brake switch", "", 0, 2, 2, 1, 0),
        new(65265, 84, "Wheel-based vehicle speed", "km/h", 1, 0, 16, 1 / 256.0, 0),
        new(65265, 595, "Cruise control active", "", 3, 0, 2, 1, 0),
        new(65265, 596, "Cruise control enable switch", "", 3, 2, 2, 1, 0),
        new(65265, 597, "Brake switch", "", 3, 4, 2, 1, 0),
        new(65265, 598, "Clutch switch", "", 3, 6, 2, 1, 0),
        new(65265, 976, "PTO governor state", "", 6, 0, 5, 1, 0),
        new(65271, 167, "Charging system potential", "V", 2, 0, 16, 0.05, 0),
        new(65271, 168, Resources.StringTable.GetString512(), "V", 4, 0, 16, 0.05, 0),
        new(65271, 158, "Keyswitch battery potential", "V", 6, 0, 16, 0.05, 0),
        new(65198, 46, "Pneumatic supply pressure", "kPa", 0, 0, 8, 8, 0),
        new(65198, 1087, "Service brake circuit 1 air pressure", "kPa", 2, 0, 8, 8, 0),
        new(65198, 1088, "Service brake circuit 2 air pressure", "kPa", 3, 0, 8, 8, 0),
        new(65276, 96, "Fuel level", "%", 1, 0, 8, 0.4, 0),
        new(65110, 1761, "DEF tank level", "%", 0, 0, 8, 0.4, 0),
        new(65253, 247, "Engine total hours of operation", "h", 0, 0, 32, 0.05, 0),
        new(65266, 183, "Engine fuel rate", "L/h", 0, 0, 16, 0.05, 0),
        new(65270, 102, "Intake manifold pressure", "kPa", 1, 0, 8, 2, 0),
        new(65269, 108, "Barometric pressure", "kPa", 0, 0, 8, 0.5, 0),
        new(65269, 171, "Ambient air temperature", "°C", 3, 0, 16, 0.03125, -273),
    ];

    /// <summary>
    /// Groups the SPNs by PGN, so a PGN not in the table gives an empty group and Message reads no
    /// SPN from it.
    /// </summary>
    static readonly ILookup<int, Spn> ByPgn = Table.ToLookup(s => s.Pgn);

    /// <summary>
    /// One multi-packet transfer being reassembled: the declared byte count, the expected packets,
    /// the last packet stored and a buffer of 7 bytes per packet.
    /// </summary>
    sealed class Transfer
    {
        public int Pgn, Size, Packets, Received;
        public byte[] Data = Array.Empty<byte>();
    }

    /// <summary>
    /// One record per source address seen, kept for the life of the decoder.
    /// </summary>
    readonly Dictionary<int, EcuRecord> _ecu = new Dictionary<int, EcuRecord>();
    /// <summary>
    /// The latest DM1 and DM2 lists per source, each replaced whole when a new message arrives.
    /// </summary>
    readonly Dictionary<int, List<FaultRecord>> _dm1 = new Dictionary<int, List<FaultRecord>>(), _dm2 = new Dictionary<int, List<FaultRecord>>();
    /// <summary>
    /// Freeze frames keyed by source, SPN and FMI; a newer one replaces the older.
    /// </summary>
    readonly Dictionary<string, ExtendedFault> _ff = new Dictionary<string, ExtendedFault>();
    /// <summary>
    /// Keyed by source &lt;&lt; 8 | destination, so each pair has at most one open transfer, and a
    /// new announcement replaces one that is unfinished.
    /// </summary>
    readonly Dictionary<int, Transfer> _transfers = new Dictionary<int, Transfer>();

    internal J1939Session Session { get; }

    /// <summary>Elapsed data time of the newest frame, in ms from the first.</summary>
    internal double MocMs { get; private set; }

    /// <summary>A code came (true) or went (false): time in ms, the code.</summary>
    internal event Action<double, bool, FaultRecord>? CodeChanged;

    internal FrameDecoder(string sessionId) { Session = new J1939Session(sessionId); }

    internal void Decode(Frame frame, byte[] data)
    {
        // MocMs keeps the largest time seen, so a frame with an earlier time never moves it back.
        double ms = Session.ElapsedMs(frame.ThoiDiemMs);
        MocMs = Math.Max(MocMs, ms);
        int sa = frame.SourceAddress;
        if (!_ecu.TryGetValue(sa, out var rec)) _ecu[sa] = rec = new EcuRecord { SourceAddress = sa };
        rec.Khung++;
        // Destination 255 is the global address, so only frames sent to one node count here.
        if (frame.DestinationAddress != 255) rec.KhungRieng++;
        rec.Dich[frame.DestinationAddress] = rec.Dich.GetValueOrDefault(frame.DestinationAddress) + 1;
        // Only channels 1 to 8 are counted per channel.
        if (frame.Kenh is > 0 and < 9) rec.KhungKenh[frame.Kenh]++;
        var state = Session.GetOrCreateSource(frame, sa, ms, data, frame.Off, frame.Len);
        // The session sees every raw frame, transport packets included, before any decoding.
        Session.RaiseRawFrame(state, frame, ms, data, frame.Off, frame.Len);
        int pgn = frame.ParameterGroupNumber;
        // 60416 is transport connection management and 60160 is transport data; any other PGN is
        // decoded at once.
        if (pgn == 60416) StartTransfer(frame, data);
        else if (pgn == 60160) ContinueTransfer(frame, data, state, rec, ms);
        else Message(state, rec, pgn, data, ms);
    }

    /// <summary>
    /// Example: 32, 0x14, 0x00, 3, 0xFF, 0xE3, 0xFE, 0x00 announces 20 bytes in 3 packets for PGN
    /// 0xFEE3 = 65251, with a 21-byte buffer.
    /// </summary>
    void StartTransfer(Frame frame, byte[] data)
    {
        // BAM (32) and RTS (16) open a transfer from this source to its destination.
        if (data.Length < 8 || (data[0] != 32 && data[0] != 16)) return;
        int size = data[1] | data[2] << 8;
        _transfers[frame.SourceAddress << 8 | frame.DestinationAddress] = new Transfer
        {
            Size = size, Packets = data[3], Pgn = data[5] | data[6] << 8 | data[7] << 16, Data = new byte[data[3] * 7],
        };
    }

    /// <summary>
    /// A packet with no open transfer for its source and destination pair is dropped.
    /// </summary>
    void ContinueTransfer(Frame frame, byte[] data, J1939Session.SourceState state, EcuRecord rec, double ms)
    {
        int key = frame.SourceAddress << 8 | frame.DestinationAddress;
        if (data.Length < 2 || !_transfers.TryGetValue(key, out var t)) return;
        int seq = data[0];
        // Packets arrive numbered from 1; one out of order ends the transfer.
        if (seq != t.Received + 1 || seq > t.Packets) { _transfers.Remove(key); return; }
        // Packet n lands at offset (n − 1) × 7, and a short packet copies only the bytes it has.
        Array.Copy(data, 1, t.Data, (seq - 1) * 7, Math.Min(7, data.Length - 1));
        t.Received = seq;
        if (seq < t.Packets) return;
        _transfers.Remove(key);
        // Padding is cut to the declared size, so the example's 21-byte buffer passes 20 bytes,
        // which keeps the reference torque at bytes 19 to 20.
        Message(state, rec, t.Pgn, t.Data.AsSpan(0, Math.Min(t.Size, t.Data.Length)).ToArray(), ms);
    }

    void Message(J1939Session.SourceState state, EcuRecord rec, int pgn, byte[] data, double ms)
    {
        int sa = rec.SourceAddress;
        rec.PgnCounts[pgn] = rec.PgnCounts.GetValueOrDefault(pgn) + 1;
        // An SPN with no value available records nothing, and an error value records a null
        // reading; every other value is recorded as raw × scale + offset.
        foreach (var s in ByPgn[pgn])
            if (Read(data, s) is { } raw)
                Session.RecordReading(state, pgn, s.Number, s.Name, s.Unit, ms, raw.Valid ? raw.Value * s.Scale + s.Offset : null);
        switch (pgn)
        {
            case 60928:
                // Address claim: the 64-bit NAME of the source.
                if (J1939Session.TryReadName(data, 0, data.Length, out ulong name)) { rec.CoName = true; rec.Name = name; }
                break;
            case 65259:
                // Component identification keeps its '*'-separated fields, which Build splits.
                // Only a payload over 8 bytes, which is a reassembled one, goes on to the session.
                rec.Comp = Text(data, 0).TrimEnd('*');
                if (data.Length > 8) Session.UpdateComponentId(state, ms, data, 0, data.Length);
                break;
            case 65242:
                // Software identification is read from byte 1 onward.
                if (data.Length > 1) rec.Soft = Text(data, 1).TrimEnd('*');
                break;
            case 65260:
                // The VIN is the text before the first '*'.
                rec.Vin = Text(data, 0).Split('*')[0].Trim();
                break;
            case 65226:
                rec.Dm1Khung++;
                // Lamp status is bytes 0 to 1, low byte first.
                if (data.Length >= 2) rec.Dm1Lamp = data[0] | data[1] << 8;
                var now = Codes(sa, data, rec.Dm1Codes);
                var before = _dm1.GetValueOrDefault(sa) ?? new List<FaultRecord>();
                // The new list is compared with the previous one by key. Example: before {0:110:0}
                // and now {0:110:0, 0:100:1} gives one event, a code that came for 0:100:1.
                foreach (var f in now.Where(f => !before.Any(b => b.Khoa == f.Khoa))) CodeChanged?.Invoke(ms, true, f);
                foreach (var f in before.Where(b => !now.Any(f => f.Khoa == b.Khoa))) CodeChanged?.Invoke(ms, false, f);
                _dm1[sa] = now;
                break;
            case 65227:
                rec.Dm2Khung++;
                // Stored codes replace the previous list and raise no events.
                _dm2[sa] = Codes(sa, data, rec.Dm2Codes);
                break;
            case 65229:
                rec.Dm4Khung++;
                FreezeFrames(sa, data);
                break;
            case 59392:
                // Control byte: 0 acknowledged, 1 not, 2 access denied, 3 busy; then the PGN.
                if (data.Length >= 8) rec.AckCounts[data[5] | data[6] << 8 | data[7] << 16] = data[0];
                break;
        }
    }

    /// <summary>The raw field of an SPN; null when the frame is too short or the value is not available.</summary>
    static (ulong Value, bool Valid)? Read(byte[] data, Spn s)
    {
        // The number of bytes the field spans from its first byte. SPN 70 starts at bit 2 with 2
        // bits, so it spans 1 byte.
        int bytes = (s.Bit + s.Bits + 7) / 8;
        if (data.Length < s.Byte + bytes) return null;
        ulong raw = 0;
        // The bytes are assembled low byte first, then shifted down to the field's bit and masked
        // to its length.
        for (int i = bytes - 1; i >= 0; i--) raw = raw << 8 | data[s.Byte + i];
        raw = raw >> s.Bit & ((1UL << s.Bits) - 1);
        ulong max = (1UL << s.Bits) - 1;
        // For 2-bit fields, 3 is not available, 2 is an error (not valid), and 0 or 1 is valid.
        if (s.Bits <= 2) return raw == 3 ? null : (raw, raw < 2);
        // Fields of 3 to 7 bits treat all ones as not available, for example 15 for the 4-bit
        // torque mode.
        if (s.Bits < 8) return raw == max ? null : (raw, true);
        // By the top byte: up to 0xFA a value, 0xFE an error, anything else not available.
        ulong top = raw >> (s.Bits - 8);
        // Engine speed 0xFAFF has top byte 0xFA, so it is valid at 8031.875 rpm. 0xFE00 is an
        // error, and 0xFFFF is not available.
        return top == 0xFE ? (raw, false) : top > 0xFA ? null : (raw, true);
    }

    /// <summary>
    /// ASCII from the start to the end of the payload, cut at the first NUL, then trimmed.
    /// </summary>
    static string Text(byte[] data, int start) => AsciiText.Read(data, start, data.Length - start).Trim();

    static List<FaultRecord> Codes(int sa, byte[] data, HashSet<string> keys)
    {
        var list = new List<FaultRecord>();
        // The record's key set is refilled with only this message's codes.
        keys.Clear();
        // Codes follow the two lamp bytes, 4 bytes each, and a trailing partial code is ignored.
        for (int i = 2; i + 4 <= data.Length; i += 4)
        {
            // SPN is 19 bits: bytes i and i+1 plus the top 3 bits of byte i+2, while FMI is the
            // low 5 bits. Example: 0x6E, 0x00, 0x00, 0x05 gives SPN 110, FMI 0, count 5.
            int spn = data[i] | data[i + 1] << 8 | (data[i + 2] >> 5) << 16, fmi = data[i + 2] & 0x1F;
            // 0/0 means no code, and 0x7FFFF is all ones; both are skipped.
            if ((spn == 0 && fmi == 0) || spn == 0x7FFFF) continue;
            var f = new FaultRecord { Sa = sa, Spn = spn, Fmi = fmi, SoLan = data[i + 3] & 0x7F };
            // A repeated key within one message is kept once.
            if (keys.Add(f.Khoa)) list.Add(f);
        }
        return list;
    }

    void FreezeFrames(int sa, byte[] data)
    {
        // Each record is a length byte n followed by n bytes. The loop stops at a length below 4
        // or a record that runs past the end. A 12-byte record takes 13 bytes, so the next one
        // starts at p + 13.
        for (int p = 0; p < data.Length && data[p] >= 4 && p + data[p] < data.Length; p += data[p] + 1)
        {
            int n = data[p], d = p + 1;
            var f = new ExtendedFault
            {
                Sa = sa, Spn = data[d] | data[d + 1] << 8 | (data[d + 2] >> 5) << 16, Fmi = data[d + 2] & 0x1F, SoLan = data[d + 3] & 0x7F,
                CheDoMomen = n >= 5 ? data[d + 4] & 0x0F : 15,
            };
            // A field is set only when its record is long enough and its value is below 0xFB
            // (0xFB00 for two bytes). Boost is × 2 kPa, speed × 0.125 rpm, coolant − 40 °C and
            // vehicle speed / 256 km/h.
            if (n >= 6 && data[d + 5] < 0xFB) { f.CoTangAp = true; f.TangAp = data[d + 5] * 2; }
            if (n >= 8 && (data[d + 6] | data[d + 7] << 8) < 0xFB00) { f.CoVongQuay = true; f.VongQuay = (data[d + 6] | data[d + 7] << 8) * 0.125; }
            if (n >= 9 && data[d + 8] < 0xFB) { f.CoTai = true; f.Tai = data[d + 8]; }
            if (n >= 10 && data[d + 9] < 0xFB) { f.CoNhietNuoc = true; f.NhietNuoc = data[d + 9] - 40; }
            if (n >= 12 && (data[d + 10] | data[d + 11] << 8) < 0xFB00) { f.CoTocDo = true; f.TocDo = (data[d + 10] | data[d + 11] << 8) / 256.0; }
            _ff[f.Khoa] = f;
        }
    }

    /// <summary>The measurement of the data decoded so far.</summary>
    internal Measurement Build(double? replayMs, double secondsWithoutFrames)
    {
        var snap = Session.BuildSnapshot();
        var m = new Measurement { DuLieuKenh = snap, MocDuLieuMs = MocMs, MocPhatLaiMs = replayMs, GiayPhien = MocMs / 1000, GiayKhongKhung = secondsWithoutFrames };
        // Readings are taken oldest first, so for each signal name the newest value overwrites the
        // older one, both across sources and per source address.
        foreach (var r in snap.Readings.OrderBy(r => r.ThoiDiemMs))
        {
            if (r.Value is not double v) continue;
            m.Gt[r.SignalName] = v;
            if (!m.GtHop.TryGetValue(r.Nguon.Address, out var page)) m.GtHop[r.Nguon.Address] = page = new Dictionary<string, double>();
            page[r.SignalName] = v;
        }
        // Only the newest engine-speed reading is used.
        foreach (var r in snap.Readings.Where(r => r.SignalName == EngineSpeed && r.Value.HasValue).OrderBy(r => r.ThoiDiemMs).TakeLast(1))
        {
            double rpm = r.Value!.Value;
            // The sample's age includes the seconds without frames.
            double tuoi = r.AgeMs(MocMs) + secondsWithoutFrames * 1000;
            // 300 rpm and above counts as DangNo, and anything below as DaTat; for example, 250
            // rpm gives DaTat.
            m.VongQuay = new EngineReading { Rpm = rpm, MocMauMs = r.ThoiDiemMs, TuoiMauMs = tuoi, TrangThai = rpm >= 300 ? PowerState.DangNo : PowerState.DaTat };
            m.GiayKhongRpm = tuoi / 1000;
        }
        // GhiMo holds only while under 3 seconds have passed without frames.
        m.GhiMo = secondsWithoutFrames < 3;
        foreach (var rec in _ecu.Values.OrderBy(r => r.SourceAddress))
        {
            m.Hop.Add(Summary(rec));
            // Sources are taken in ascending address, so the lowest address with a VIN supplies
            // it.
            m.Vin ??= string.IsNullOrEmpty(rec.Vin) ? null : rec.Vin;
            string[] comp = (rec.Comp ?? "").Split('*');
            // Field 0 of the component identification is kept per source. Source 0 also gives
            // fields 1 and 2 and its software text, and source 3 gives field 1.
            if (comp[0].Length > 0) m.HangHop[rec.SourceAddress] = comp[0];
            if (rec.SourceAddress == 0)
            {
                m.MaEcm = comp.Length > 1 ? comp[1] : null;
                m.SoMay = comp.Length > 2 ? comp[2] : null;
                m.PhienBanPm = rec.Soft;
            }
            if (rec.SourceAddress == 3 && comp.Length > 1) m.HopSo = comp[1];
        }
        m.DsLoi = _dm1.OrderBy(p => p.Key).SelectMany(p => p.Value).ToList();
        m.DsLoiCu = _dm2.OrderBy(p => p.Key).SelectMany(p => p.Value).ToList();
        m.Ff = _ff.Values.ToList();
        // Only active (DM1) codes are counted.
        m.SoLoi = m.DsLoi.Count;
        return m;
    }

    /// <summary>
    /// The PGN set and the acknowledgement table are new copies, so further decoding does not
    /// change a summary already built. ChucNang and Mfr are −1 when no NAME was claimed.
    /// </summary>
    static EcuSummary Summary(EcuRecord r) => new EcuSummary
    {
        SourceAddress = r.SourceAddress, CoName = r.CoName, Name = r.Name, Comp = r.Comp, Soft = r.Soft, CalibrationId = r.CalibrationId,
        Khung = r.Khung, DisplayName = (r.Comp ?? "").Split('*').ElementAtOrDefault(1) ?? "", Hang = (r.Comp ?? "").Split('*')[0], ChucNang = r.CoName ? r.ChucNang : -1, Mfr = r.CoName ? r.Mfr : -1,
        PgnCount = r.PgnCounts.Count, Pgns = new HashSet<int>(r.PgnCounts.Keys), Dm1Lamp = r.Dm1Lamp, Kenh = r.Kenh,
        AckCounts = new Dictionary<int, int>(r.AckCounts),
    };
}
