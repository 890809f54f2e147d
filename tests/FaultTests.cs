/*
 * Drives the sample replay in a headless MainWindow and checks the fault codes tab, the fault
 * detail screen and the dashboard cards at chosen positions, then checks PageCacheHelper,
 * CardBuilder and the lookups on hand-built measurements. ReplayAt and Seek keep the replay
 * paused, wait for the sample at the exact position and pump briefly, so screens have redrawn
 * before Field reads their private controls.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using App.Caching;
using Dashboard;
using J1939Frames;
using Mirovia.Preview;
using Resources;
using Xunit;
using static Mirovia.Tests.ReplayTests;

namespace Mirovia.Tests;

public class FaultTests
{
    /// <summary>A paused replay of the sample at a position.</summary>
    static MainWindow ReplayAt(double ms)
    {
        var w = MainWindowTests.Open();
        w.OpenReplay(Pump.SampleFolder, 1);
        // The session must exist and finish loading before it can be paused and sought.
        Assert.True(Pump.Until(() => w.Phien.ReplayHien is { Loading: false }));
        w.Phien.ActiveSession!.SetReplayPaused(true);
        Seek(w, ms);
        return w;
    }

    static void Seek(MainWindow w, double ms)
    {
        w.Phien.ActiveSession!.SeekReplay(ms);
        Assert.True(Pump.Until(() => w.Phien.CurrentSample?.MocPhatLaiMs == ms));
        // The condition never holds, so this pumps the full 0.3 s and lets screens refresh from
        // the new sample.
        Pump.Until(() => false, 0.3);
    }

    /// <summary>
    /// Texts of one grid row, in child order.
    /// </summary>
    static string[] Row(Grid g, int r) => g.Children.OfType<TextBlock>().Where(t => Grid.GetRow(t) == r).Select(t => t.Text!).ToArray();

    [AvaloniaFact]
    public void FaultCodesTab_ListsActiveAndStoredCodes_FiltersBySource_AndFollowsTheData()
    {
        var w = ReplayAt(50000);
        w.SelectTab(StringTable.TagFaultCodesScreen());
        var screen = (AboutScreen)w.ManHien!;
        var grid = Field<Grid>(screen, "_bang");
        // At 50 s: the header plus three code rows.
        Assert.Equal(4, grid.RowDefinitions.Count);
        Assert.Equal(PageCacheHelper.FaultTableHeaders(), Row(grid, 0));
        var first = Row(grid, 1);
        Assert.Equal(StringTable.aPV(), first[0]);
        Assert.Equal("Engine #1", first[1]);
        Assert.EndsWith("SA 00", first[2]);
        // Columns 3 to 5 hold SPN, FMI and count; the description starts with the SPN name and
        // holds the FMI meaning.
        Assert.Equal(new[] { "100", "1", "1" }, first[3..6]);
        Assert.StartsWith("Engine oil pressure", first[6]);
        Assert.Contains(FaultLookup.FmiMeaning(1), first[6]);
        Assert.Equal((StringTable.aPv(), "110"), (Row(grid, 3)[0], Row(grid, 3)[3]));
        Assert.StartsWith("2" + StringTable.aPM(), Field<TextBlock>(screen, "_tom").Text);

        var filter = Field<ComboBox>(screen, "_loc");
        // Source 3 has no codes, so the grid empties and the empty label shows.
        filter.SelectedItem = 3;
        Pump.Until(() => false, 0.3);
        Assert.Empty(grid.Children);
        Assert.True(Field<TextBlock>(screen, "_trong").IsVisible);
        filter.SelectedItem = 0;
        // At 100 s one code row fewer: header plus two.
        Seek(w, 100000);
        Assert.Equal(3, grid.RowDefinitions.Count);
        w.Close();
    }

    [AvaloniaFact]
    public void Row_OpensItsDetailWithTheFreezeFrame_AndBackReturns()
    {
        var w = ReplayAt(50000);
        // The start screen is selected first so Back has a known tab to return to.
        w.SelectTab(StringTable.TagStartScreen());
        w.SelectTab(StringTable.TagFaultCodesScreen());
        var screen = (AboutScreen)w.ManHien!;
        // A mouse press on the first text of row 1 opens that row's detail.
        Field<Grid>(screen, "_bang").Children.OfType<TextBlock>().First(t => Grid.GetRow(t) == 1)
            .RaiseEvent(new Avalonia.Input.PointerPressedEventArgs(screen, new Avalonia.Input.Pointer(1, Avalonia.Input.PointerType.Mouse, true),
                screen, default, 0, new Avalonia.Input.PointerPointProperties(), Avalonia.Input.KeyModifiers.None) { RoutedEvent = Avalonia.Input.InputElement.PointerPressedEvent });
        var detail = Assert.IsType<ErrorScreen>(w.ManHien);
        var row = screen.Bang!.Dong[0];
        var ct = PageCacheHelper.BuildDetail(row);
        var fields = Field<Grid>(detail, "_truong").Children.OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(ct.DongMa, fields);
        Assert.Contains(ct.NghiaFmi, fields);
        Assert.Contains(ct.DongHop, fields);
        Assert.NotNull(row.Ff);
        Assert.True(Field<Grid>(detail, "_ff").IsVisible);
        var ff = Field<Grid>(detail, "_ff").Children.OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(PageCacheHelper.FreezeFrameValues(row.Ff)[0], ff);
        Assert.Equal(PageCacheHelper.FreezeFrameNote(row), Field<TextBlock>(detail, "_ghiChu").Text);
        // The detail's first button goes back to the start screen shown before the fault tab.
        Click(detail.GetLogicalDescendants().OfType<Button>().First());
        Assert.Equal(StringTable.TagStartScreen(), w.TenManHien);

        w.SelectTab(StringTable.TagFaultCodesScreen());
        // The second row has no freeze frame; the check reads the earlier detail instance, so that
        // screen is expected to be reused.
        screen.Open(screen.Bang!.Dong[1]);
        Assert.False(Field<Grid>(detail, "_ff").IsVisible);
        w.Close();
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Dashboard_ShowsOneCardPerSourceWithLampsAndCodes_AndHidesSurplusCards()
    {
        var w = ReplayAt(5000);
        w.SelectTab(StringTable.TagDashboardScreen());
        var dash = (DashboardView)w.ManHien!;
        Pump.Until(() => false, 0.3);
        // At 5 s no card shows and the empty label is visible.
        Assert.Equal(0, dash.CardCount);
        Assert.True(Field<TextBlock>(dash, "_trong").IsVisible);
        Seek(w, 50000);
        Assert.Equal(1, dash.CardCount);
        Assert.Equal(2, dash.SoDongHien);
        Assert.Equal(StringTable.aZF() + "1", Field<TextBlock>(dash, "_dem").Text);
        var card = Field<List<CardView>>(dash, "_the")[0];
        var lamps = Field<System.Collections.IList>(card, "_lamps").Cast<(StatusItem Item, Avalonia.Controls.Shapes.Ellipse, TextBlock)>().Select(l => l.Item).ToList();
        // Four lamps; only the third is on, yellow and steady.
        Assert.Equal(new[] { Alerts.SwitchState.Tat, Alerts.SwitchState.Tat, Alerts.SwitchState.Bat, Alerts.SwitchState.Tat }, lamps.Select(l => l.Status));
        Assert.Equal(Alerts.AlertLevel.Vang, lamps[2].Level);
        Assert.False(lamps[2].Nhay);
        Seek(w, 100000);
        Assert.Equal(1, dash.SoDongHien);
        Seek(w, 5000);
        Assert.Equal(0, dash.CardCount);
        // Back at 5 s the card stays in the list but is hidden, so CardCount reads 0.
        Assert.Single(Field<List<CardView>>(dash, "_the"));
        w.Close();
    }

    [Fact]
    public void Lamps_BlinkWhenTheFlashBitsSaySo()
    {
        // 0x40 puts 01 in the low byte's top bit pair, turning Den[0] on; flash pair 11 in the
        // high byte means steady, 00 means blinking.
        var card = CardBuilder.BuildCard(new AlertSource { Sa = 0 }, new EcuSummary { Dm1Lamp = 0x40 | 0xC0 << 8 }, new(), new(), false);
        Assert.Equal(Alerts.SwitchState.Bat, card.Den[0].Status);
        Assert.False(card.Den[0].Nhay);
        card = CardBuilder.BuildCard(new AlertSource { Sa = 0 }, new EcuSummary { Dm1Lamp = 0x40 | 0x00 << 8 }, new(), new(), false);
        Assert.True(card.Den[0].Nhay);
        // A source whose lamp value is 0xFF, with no codes, yields no alert source.
        Assert.Empty(CardBuilder.FindAlertSources(new Measurement { Hop = { new EcuSummary { Dm1Lamp = 0xFF } } }));
    }

    [Fact]
    public void FmiAndAddressLookups_UsePublicJ1939Names()
    {
        Assert.Equal("Dữ liệu hợp lệ nhưng trên ngưỡng bình thường – mức nặng nhất", FaultLookup.FmiMeaning(0));
        // 20 and 21 differ, 22 and 30 share a meaning, and 31 has its own.
        Assert.NotEqual(FaultLookup.FmiMeaning(20), FaultLookup.FmiMeaning(21));
        Assert.Equal(FaultLookup.FmiMeaning(22), FaultLookup.FmiMeaning(30));
        Assert.NotEqual(FaultLookup.FmiMeaning(30), FaultLookup.FmiMeaning(31));
        Assert.Equal("Engine #1", ModuleNames.Ten(0));
        Assert.Equal("Cab controller – primary", ModuleNames.Ten(49));
        Assert.Equal("Off-board diagnostic tool #1", ModuleNames.Ten(249));
        // An address without a name gives an empty string; an unknown SPN gives null.
        Assert.Equal("", ModuleNames.Ten(200));
        Assert.Equal("Engine oil pressure", FaultLookup.SpnName(100, ""));
        Assert.Null(FaultLookup.SpnName(9999, ""));
        Assert.False(FaultLookup.IsKnownBrand("DEMO"));
    }

    [Fact]
    public void Rows_AreOrderedByLevelAddressAndSpn_ActiveBeforeStoredBeforeOem()
    {
        var m = new Measurement
        {
            DsLoi = { new FaultRecord { Sa = 3, Spn = 5 }, new FaultRecord { Sa = 0, Spn = 9 }, new FaultRecord { Sa = 0, Spn = 2 } },
            DsLoiCu = { new FaultRecord { Sa = 0, Spn = 1 } },
            OemFaults = { new OemFault { Sa = 0, St = 1, Ma = "held" }, new OemFault { Sa = 0, St = 0, Ma = "done" } },
        };
        var bang = PageCacheHelper.BuildFaultTable(m, -1);
        // Active rows (Tt 0) by address then SPN, then the stored row, then OEM rows with SPN -1
        // ordered by St, done before held.
        Assert.Equal(new[] { (0, 2, 0), (0, 9, 0), (3, 5, 0), (0, 1, 1), (0, -1, 0), (0, -1, 1) }, bang.Dong.Select(d => (d.Loi.Sa, d.Loi.Spn, d.Tt)));
        Assert.Equal(new[] { "done", "held" }, bang.Dong.Where(d => d.Oem != null).Select(d => d.MaTra));
        Assert.StartsWith(StringTable.aPP(), bang.Tom);
        // Filtering on source 3 keeps only its one active code.
        Assert.Single(PageCacheHelper.BuildFaultTable(m, 3).Dong);
    }

    [Fact]
    public void FreezeFrameAvailability_FollowsTheAcknowledgement()
    {
        // One active code SA 0, SPN 100, FMI 1; optionally a stored under PGN 65229 (DM4) in
        // AckCounts, and a freeze frame for another SPN.
        DataAvailability For(int? ack, bool ff)
        {
            var h = new EcuSummary { SourceAddress = 0 };
            if (ack is int a) h.AckCounts[65229] = a;
            var m = new Measurement { Hop = { h }, DsLoi = { new FaultRecord { Sa = 0, Spn = 100, Fmi = 1 } } };
            if (ff) m.Ff.Add(new ExtendedFault { Sa = 0, Spn = 7, Fmi = 7 });
            return PageCacheHelper.BuildFaultTable(m, -1).Dong[0].Dm4;
        }
        // Values 0 to 3 each give their own state; with none stored it is ChuaBiet, unless the
        // source has a freeze frame, even for another code.
        Assert.Equal(DataAvailability.ChuaCoDuLieu, For(0, false));
        Assert.Equal(DataAvailability.KhongHoTro, For(1, false));
        Assert.Equal(DataAvailability.TuChoi, For(2, false));
        Assert.Equal(DataAvailability.Ban, For(3, false));
        Assert.Equal(DataAvailability.ChuaBiet, For(null, false));
        Assert.Equal(DataAvailability.ChuaCoDuLieu, For(null, true));
    }
}
