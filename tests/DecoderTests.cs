/*
 * Feeds frame-log lines through LogHub.FrameLogReader into FrameDecoder and checks what Build
 * returns: identifier fields, scaled signals, BAM reassembly, DM1 codes and lamps, and address
 * claims; the last test reads events, a session log and a capture back through TraceReader.
 */
using Dashboard;
using J1939Frames;
using Xunit;

namespace Mirovia.Tests;

public class DecoderTests
{
    static readonly LogHub.FrameLogReader Reader = new(LogHub.FrameLogReader.Header);

    static FrameDecoder Decode(params string[] lines)
    {
        var dec = new FrameDecoder("test");
        foreach (var line in lines)
        {
            Assert.True(Reader.TryParseLine(line, out var f, out var d), line);
            dec.Decode(f, d);
        }
        return dec;
    }

    [Fact]
    public void FrameLines_ParseIdAndData_AndRejectBadLines()
    {
        // 0x0CF00400: priority from bits 26-28 is 3; PF 0xF0 is 240, so PDU2, the PGN is 0xF000 |
        // 0x04 = 61444 and the destination 255.
        Assert.True(Reader.TryParseLine("1250.5,2,0CF00400,FFFF7DA01AFFFFFF", out var f, out var d));
        Assert.Equal((1250.5, 2, 61444, 0, 255, "3", 8), (f.ThoiDiemMs, f.Kenh, f.ParameterGroupNumber, f.SourceAddress, f.DestinationAddress, f.UuTien, d.Length));
        Assert.Equal(0x1A, d[4]);
        // 0x18EA0021: PF 0xEA is 234, below 240, so PS 0x00 is the destination and the PGN is
        // 0xEA00 = 59904.
        Assert.True(Reader.TryParseLine("0,1,18EA0021,ECFE00", out f, out d));
        Assert.Equal((59904, 0x21, 0x00, 3), (f.ParameterGroupNumber, f.SourceAddress, f.DestinationAddress, d.Length));
        // One field, three fields, bad and negative times, channel 9, an id past 29 bits, odd,
        // non-hex or nine-byte data, five fields.
        foreach (var bad in new[] { "", "1,1,0CF00400", "x,1,0CF00400,00", "-1,1,0CF00400,00", "1,9,0CF00400,00", "1,1,3FFFFFFF,00",
                     "1,1,0CF00400,0", "1,1,0CF00400,ZZ", "1,1,0CF00400,000102030405060708", "1,1,0CF00400,00,00" })
            Assert.False(Reader.TryParseLine(bad, out _, out _), bad);
        Assert.True(new LogHub.FrameLogReader("time_ms,channel,can_id,data").HopLe);
        Assert.False(new LogHub.FrameLogReader("time,channel,id,data").HopLe);
        Assert.False(new LogHub.FrameLogReader(null!).HopLe);
    }

    [Fact]
    public void Spns_AreScaled_AndNotAvailableOrErrorValuesAreKeptApart()
    {
        // First frame: bytes 4-5 read 0x1440, times 0.125 is 648 rpm, and 0x7D less 125 is 0
        // torque; the second frame's fuel byte is 0xFF, not available; the third ends in 0xFE00, a
        // J1939 error value.
        var m = Decode("0,1,0CF00400,F0877D4014FFFFFF", "10,1,18FEEE00,7DFFFFFFFFFFFFFF", "20,1,18FEF700,FFFFFFFF010100FE").Build(null, 0);
        Assert.Equal(0x1440 * 0.125, m.Gt[FrameDecoder.EngineSpeed]);
        Assert.Equal(0x7D - 125, m.Gt[FrameDecoder.ActualTorque]);
        Assert.Equal(0x7D - 40, m.Gt["Engine coolant temperature"]);
        Assert.Equal(0x0101 * 0.05, m.Gt[Resources.StringTable.GetString512()]);
        Assert.False(m.Gt.ContainsKey("Engine fuel temperature"));
        Assert.False(m.Gt.ContainsKey("Keyswitch battery potential"));
        Assert.Contains(m.DuLieuKenh.Readings, r => r.SignalName == "Keyswitch battery potential" && r.Value == null);
        Assert.Equal(PowerState.DangNo, m.VongQuay.TrangThai);
    }

    [Fact]
    public void Bam_ReassemblesInOrder_AndDropsATransferOutOfOrder()
    {
        // TP.CM BAM, control 0x20, announcing 18 bytes in 3 packets for PGN 0x00FEEC, 65260.
        string cm = "0,1,1CECFF00,2012000300ECFE00";
        var m = Decode(cm, "1,1,1CEBFF00,0131584B4C4E4B33", "2,1,1CEBFF00,0234353637383941", "3,1,1CEBFF00,03425A392AFFFFFF").Build(null, 0);
        Assert.Equal("1XKLNK3456789ABZ9", m.Vin);
        Assert.Contains(65260, m.Hop.Single().Pgns);
        // Packet 3 arrives before packet 2, so the whole transfer is dropped and no VIN is set.
        m = Decode(cm, "1,1,1CEBFF00,0131584B4C4E4B33", "3,1,1CEBFF00,03425A392AFFFFFF", "4,1,1CEBFF00,0234353637383941").Build(null, 0);
        Assert.Null(m.Vin);
    }

    [Fact]
    public void Dm1_GivesLampsAndCodes_AndReportsCodesComingAndGoing()
    {
        // First three lines: a two-packet BAM DM1 of 10 bytes, lamps 0x04 0xFF, then codes; E1 06
        // 12 02 gives SPN 0x06E1 = 1761, FMI 18, count 2.
        var dec = new FrameDecoder("test");
        var changes = new List<(bool, int)>();
        dec.CodeChanged += (_, came, f) => changes.Add((came, f.Spn));
        foreach (var line in new[] {
                     "0,1,1CECFF00,200A000200CAFE00", "1,1,1CEBFF00,0104FF64000101E1", "2,1,1CEBFF00,02061202FFFFFFFF",
                     "1000,1,18FECA00,04FF64000101FFFF" })
        {
            Assert.True(Reader.TryParseLine(line, out var f, out var d));
            dec.Decode(f, d);
            if (line.StartsWith("2,")) Assert.Equal(new[] { (100, 1, 1), (1761, 18, 2) }, dec.Build(null, 0).DsLoi.Select(x => (x.Spn, x.Fmi, x.SoLan)));
        }
        // The single-frame DM1 at 1000 ms lists only SPN 100, so 1761 leaves and CodeChanged fires
        // with false.
        var m = dec.Build(null, 0);
        Assert.Equal((100, 1), (m.DsLoi.Single().Spn, m.DsLoi.Single().Fmi));
        Assert.Equal(1, m.SoLoi);
        Assert.Equal(0x04 | 0xFF00, m.Hop.Single().Dm1Lamp);
        Assert.Equal(new[] { (true, 100), (true, 1761), (false, 1761) }, changes);
    }

    [Fact]
    public void AddressClaim_SetsTheNameAndItsFields()
    {
        // J1939 NAME: identity 101 in bits 0-20, manufacturer 99 from bit 21, function 3 from bit
        // 40, industry group 1 from bit 60.
        ulong name = 101UL | 99UL << 21 | 3UL << 40 | 1UL << 60;
        var dec = Decode("0,1,18EEFF03," + Convert.ToHexString(BitConverter.GetBytes(name)));
        var ecu = dec.Build(null, 0).Hop.Single();
        Assert.True(ecu.CoName);
        Assert.Equal((name, 99, 3, 3), (ecu.Name, ecu.Mfr, ecu.ChucNang, ecu.SourceAddress));
        Assert.Equal(name, dec.Session.BuildSnapshot().Nguon.Single().Name);
    }

    [Fact]
    public void TraceReader_ReadsEventsAndSessionLog_AndSkipsWhatDoesNotFit()
    {
        string dir = Pump.NewFolder();
        File.WriteAllText(Path.Combine(dir, "events.csv"),
            "time_ms,kind,source,name,detail\n1.5,Lỗi,00,SPN 100 FMI 1,\"a, b\"\nbad,Lỗi,00,x,y\n2,,00,x,y\n3,Mất kết nối,00,x\n");
        File.WriteAllText(Path.Combine(dir, "session.log"),
            "12.0 Value changed: f=0x0F004#1\n# node 0x00 engine; z=7\n12.5 Value changed: f=0x0F004#1\n13 Value changed: f=0x0F004#1\n");
        var e = TraceReader.LoadEntries(dir, () => false);
        Assert.Equal(2, e.Count);
        Assert.Equal(new TraceEntry(1500, "Lỗi", "00", "SPN 100 FMI 1", "a, b"), e[0]);
        Assert.Equal(new TraceEntry(12500, "SPN", "heavy", "# node 0x00 engine", ""), e[1]);
        // A capture whose manifest holds one entity count at 20 seconds adds a third entry at
        // 20000 ms, sourced by the capture id.
        string id = Guid.NewGuid().ToString("D"), capture = Directory.CreateDirectory(Path.Combine(dir, "captures", id)).FullName;
        File.WriteAllText(Path.Combine(capture, "monitor.csv"), App.Caching.SessionRecorder.CsvHeader + "\n");
        File.WriteAllText(Path.Combine(capture, "manifest.json"), "{\"formatVersion\":1,\"captureId\":\"" + id + "\",\"sessionDirectory\":\"" + Path.GetFileName(dir)
            + "\",\"minimumTimeMs\":10000,\"maximumTimeMs\":60000,\"status\":\"ok\",\"captureDirectory\":\"c\",\"entityCountsTruncated\":0,\"minimalSeconds\":null,\"maximalSeconds\":null,"
            + "\"entityCounts\":[{\"component\":3,\"seconds\":20,\"name\":\"Engine speed\"}]}");
        Assert.Equal(new TraceEntry(20000, "SPN", id, "Engine speed", ""), TraceReader.LoadEntries(dir, () => false)[2]);
        // With a wrong header the whole events file is ignored, leaving the session-log and
        // capture entries.
        File.WriteAllText(Path.Combine(dir, "events.csv"), "time,kind\n1.5,Lỗi,00,x,y\n");
        Assert.Equal(2, TraceReader.LoadEntries(dir, () => false).Count);
    }
}
