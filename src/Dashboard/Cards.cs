/*
 * Turns a measurement into dashboard cards. FindAlertSources picks the source addresses with a DM1
 * lamp on or an active code, and GetCardData gathers each one's summary, values and code texts.
 * BuildCard decodes the four lamps and builds the title. CardView shows the result and reuses its
 * child controls across repeated Show calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Alerts;
using App.Caching;
using J1939Frames;
using Resources;

namespace Dashboard;

/// <summary>A source address with active lamps or codes.</summary>
internal sealed class AlertSource
{
    /// <summary>
    /// Sa is the source address that the card's summary, values and codes are looked up by.
    /// </summary>
    public int Sa;
}

/// <summary>What one card shows: the module, its four DM1 lamps and its active codes.</summary>
internal sealed class CardModel
{
    public string Ten = "";
    public WarningEntry[] Den = Array.Empty<WarningEntry>();
    public List<string> Ma = new List<string>();
}

/// <summary>Builds the dashboard cards from a measurement.</summary>
internal static class CardBuilder
{
    /// <summary>The DM1 lamps by their bit position in the lamp byte, high bits first.</summary>
    static readonly (int Shift, WarningType Hinh, AlertLevel Muc, string Vi, string En)[] Lamps =
    [
        (6, WarningType.KiemTraMay, AlertLevel.Cam, "Đèn báo lỗi (MIL)", "Malfunction lamp"),
        (4, WarningType.DungMay, AlertLevel.Do, "Đèn dừng máy", "Red stop lamp"),
        (2, WarningType.CanhBao, AlertLevel.Vang, "Đèn cảnh báo", "Amber warning lamp"),
        (0, WarningType.BaoVe, AlertLevel.Vang, "Đèn bảo vệ", "Protect lamp"),
    ];

    /// <summary>
    /// Each lamp has two bits, and only the value 1 counts as on. Lamp 0x44 (01 00 01 00) therefore
    /// has the MIL and the amber lamp on. A negative value turns nothing on.
    /// </summary>
    static bool AnyLampOn(int lamp) => lamp >= 0 && Lamps.Any(l => (lamp >> l.Shift & 3) == 1);

    /// <summary>One entry per source with a lamp on or an active code, by address.</summary>
    internal static List<AlertSource> FindAlertSources(Measurement m) =>
        m.Hop.Where(h => AnyLampOn(h.Dm1Lamp)).Select(h => h.SourceAddress).Concat(m.DsLoi.Select(f => f.Sa))
            .Distinct().OrderBy(sa => sa).Select(sa => new AlertSource { Sa = sa }).ToList();

    internal static string NoAlertsText() => Formatter.Localize("Không có đèn báo hay mã lỗi đang bật", "No active lamps or codes");

    internal static void GetCardData(Measurement m, int sa, out EcuSummary summary, out Dictionary<string, double> values, out Dictionary<string, string> texts)
    {
        // A source without a summary gets a blank one holding only its address, so its card can
        // still be built.
        summary = m.Hop.FirstOrDefault(h => h.SourceAddress == sa) ?? new EcuSummary { SourceAddress = sa };
        // A source missing from GtHop gets an empty dictionary, not null.
        values = m.GtHop.TryGetValue(sa, out var v) ? v : new Dictionary<string, double>();
        // Each text reads like "SPN 110 · FMI 0 · " followed by the FMI meaning and the count in
        // brackets, for example "(3)".
        texts = m.DsLoi.Where(f => f.Sa == sa).ToDictionary(f => f.Khoa, f => "SPN " + f.Spn + " · FMI " + f.Fmi + " · " + FaultLookup.FmiMeaning(f.Fmi) + " (" + f.SoLan + ")");
    }

    internal static CardModel BuildCard(AlertSource alert, EcuSummary summary, Dictionary<string, double> values, Dictionary<string, string> texts, bool compact)
    {
        int lamp = summary.Dm1Lamp;
        var den = Lamps.Select(l =>
        {
            // Flash bits sit eight bits above the state bits. For lamp 0x0140 the MIL state is
            // (320>>6)&3 = 1, on, and its flash is (320>>8>>6)&3 = 0. A negative lamp gives 3 for
            // both.
            int state = lamp < 0 ? 3 : lamp >> l.Shift & 3, flash = lamp < 0 ? 3 : lamp >> 8 >> l.Shift & 3;
            // A state of 1 is on, 0 is off, and 2 or 3 is shown as not available.
            var tt = state == 1 ? SwitchState.Bat : state == 0 ? SwitchState.Tat : SwitchState.KhongCo;
            // A lamp blinks only when it is on and its flash value is 0 or 1. Flash values 2 and 3
            // do not blink.
            return new WarningEntry { Hinh = l.Hinh, Status = tt, Level = l.Muc, Text = Formatter.Localize(l.Vi, l.En), Nhay = tt == SwitchState.Bat && flash < 2 };
        }).ToArray();
        // Empty parts are dropped, so with no role and no model the title is just the label, such
        // as "SA 0F".
        string ten = string.Join(" · ", new[] { ModuleNames.RoleName(summary), ModuleNames.ModelName(summary), SourceAddresses.Label(alert.Sa) }.Where(x => x.Length > 0));
        // Compact cards keep the first three code texts, and full cards keep all of them.
        return new CardModel { Ten = ten, Den = den, Ma = compact ? texts.Values.Take(3).ToList() : texts.Values.ToList() };
    }
}

/// <summary>One dashboard card: the module, its lamps and its codes.</summary>
internal sealed class CardView : Border
{
    readonly TextBlock _ten = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15 };
    readonly WrapPanel _den = new WrapPanel { ItemSpacing = 14, LineSpacing = 4 };
    readonly StackPanel _ma = new StackPanel { Spacing = 2 };
    readonly List<(StatusItem Item, Ellipse Dot, TextBlock Text)> _lamps = new();

    public int SoDongHien { get; private set; }

    internal CardView()
    {
        Padding = new Thickness(12, 8);
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        Bind(BorderBrushProperty, this.GetResourceObservable("PanelBorderBrush"));
        Bind(BackgroundProperty, this.GetResourceObservable("PanelHoverBrush"));
        Child = new StackPanel { Spacing = 6, Children = { _ten, _den, _ma } };
    }

    internal void Show(CardModel model, double width)
    {
        Width = width;
        _ten.Text = model.Ten;
        for (int i = 0; i < model.Den.Length; i++)
        {
            var e = model.Den[i];
            // Lamp rows are created the first time their index is reached and reused afterwards,
            // so later calls only update the fill and the text.
            if (i == _lamps.Count)
            {
                var dot = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
                var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                _lamps.Add((new StatusItem(e.Hinh, e.Text), dot, text));
                _den.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children = { dot, text } });
            }
            var (item, d, t) = _lamps[i];
            item.Update(e.Status, e.Level, e.Text, e.Nhay);
            // Lamps that are off or not available take the idle brush. Lit lamps take one key for
            // the red level and another for every other level.
            d.Fill = RenderHelpers.FindBrush(this, item.Status != SwitchState.Bat ? StringTable.BrushIdle()
                : item.Level == AlertLevel.Do ? StringTable.GetString4510() : StringTable.BrushYellow());
            t.Text = item.Text + ": " + (item.Status == SwitchState.Bat ? Formatter.Localize("bật", "on") : item.Status == SwitchState.Tat ? Formatter.Localize("tắt", "off") : "—")
                + (item.Nhay ? Formatter.Localize(", nhấp nháy", ", blinking") : "");
        }
        while (_ma.Children.Count > model.Ma.Count) _ma.Children.RemoveAt(_ma.Children.Count - 1);
        // Surplus code lines were removed just above. This loop adds any missing TextBlocks and
        // rewrites each line's text.
        for (int i = 0; i < model.Ma.Count; i++)
        {
            if (i == _ma.Children.Count) _ma.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap });
            ((TextBlock)_ma.Children[i]).Text = model.Ma[i];
        }
        // SoDongHien holds the number of code lines shown after this call, which is 0 when the
        // model has no codes.
        SoDongHien = model.Ma.Count;
    }
}
