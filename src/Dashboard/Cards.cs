using Avalonia.Controls;
using J1939Frames;

namespace Dashboard;

/// <summary>A source address with active lamps or codes.</summary>
internal sealed class aZ
{
    public int Sa;
}

/// <summary>What one card shows: the source, its lamps and its codes.</summary>
internal sealed class CardModel
{
    public int Sa;
    public string Ten = "";
    public List<StatusItem> Den = new List<StatusItem>();
    public List<string> Ma = new List<string>();
}

/// <summary>Builds the dashboard cards from a measurement.</summary>
internal static class Bc
{
    internal static List<aZ> A(Measurement m) => new List<aZ>();

    internal static string A() => Formatter.A("Không có đèn báo hay mã lỗi đang bật", "No active lamps or codes");

    internal static void A(Measurement m, int sa, out EcuSummary summary, out Dictionary<string, double> values, out Dictionary<string, string> texts)
    {
        summary = m.Hop.FirstOrDefault(h => h.SourceAddress == sa) ?? new EcuSummary { SourceAddress = sa };
        values = m.GtHop.TryGetValue(sa, out var v) ? v : new Dictionary<string, double>();
        texts = new Dictionary<string, string>();
    }

    internal static CardModel A(aZ alert, EcuSummary summary, Dictionary<string, double> values, Dictionary<string, string> texts, bool compact) =>
        new CardModel { Sa = alert.Sa, Ten = summary.DisplayName };
}

/// <summary>One dashboard card.</summary>
internal sealed class CardView : Border
{
    public int SoDongHien { get; private set; }

    internal void A(CardModel model, double width) { }
}
