/*
 * Draws one horizontal band per distinct unit label, overlaying the series that share that label
 * on one value scale against a common time axis. SetData groups the snapshots, copies the colour
 * indices and sets Height from the band count. Render stacks the bands 88 px apart, draws the
 * grid, marker lines, labels and series, and then adds time ticks along the bottom. Values pass
 * through ConvertValue both for the range and for plotting, so the two agree.
 */
namespace App.Caching;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Alerts;
using Dashboard;
using J1939Frames;
using Resources;

/// <summary>Biểu đồ dải theo thời gian — mỗi đơn vị một dải, chồng các chuỗi giá trị đo.</summary>
internal sealed class TimeBandChart : Control
{
    /// <summary>
    /// Colour indices passed to SetData must be 0–5 to index these six keys.
    /// </summary>
    private static readonly string[] ColorKeys = { StringTable.aRq(), StringTable.aRs(), StringTable.aRr(), StringTable.aRT(), StringTable.aRS(), StringTable.aRo() };
    private double _start, _end;
    private readonly Dictionary<SignalReference, int> _colors = new();
    private static double KhoangCach => 88;
    private static double ChieuCocX => 4;
    private SeriesSnapshot[][] _bands = Array.Empty<SeriesSnapshot[]>();
    private Marker[] _markers = Array.Empty<Marker>();

    public TimeBandChart()
    {
        ClipToBounds = true;
        ActualThemeVariantChanged += OnThemeChanged;
    }

    internal static IBrush GetColorBrush(Control control, int index) => RenderHelpers.FindBrush(control, ColorKeys[index])!;
    /// <summary>
    /// Formats a zero value only to obtain the unit text, and falls back to a fixed label when that
    /// text is empty. The same string is the band grouping key.
    /// </summary>
    internal static string GetUnitLabel(SignalReading reading) { UnitFormatter.FormatValue(reading.SignalName, 0.0, reading.Unit, out _, out string text); return text.Length > 0 ? text : StringTable.arT(); }

    private static double ConvertValue(double value, SignalReading reading) {
        double v = value;
        // One specific unit string is swapped for another before conversion, and a null unit uses
        // a default key.
        return UnitConverter.Convert(v, reading.Unit == StringTable.Fz() ? StringTable.kM() : (reading.Unit ?? StringTable.GetString9()));
    }

    internal void SetData(SeriesSnapshot[] snapshots, IReadOnlyDictionary<SignalReference, int> colors, Marker[] markers, double start, double end)
    {
        // GroupBy keeps first-appearance order, so bands stack in the order their units first
        // occur.
        _bands = snapshots.GroupBy(s => GetUnitLabel(s.Seed)).Select(g => g.ToArray()).ToArray();
        _markers = markers; _start = start; _end = end;
        _colors.Clear();
        // Entries are copied into the field. Every snapshot key must be present, or the lookup in
        // Render throws.
        foreach (var kvp in colors) _colors.Add(kvp.Key, kvp.Value);
        // The 27 px holds the time labels, so three bands give 27 + 264 = 291 px; no bands
        // collapse the control to zero height.
        Height = _bands.Length == 0 ? 0 : 27 + KhoangCach * _bands.Length;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Returning on an empty or reversed time range also keeps X from dividing by zero.
        if (_bands.Length == 0 || Bounds.Width < 170 || _end <= _start)
        {
            return;
        }
        var brush = RenderHelpers.FindBrush(this, StringTable.aRQ());
        var gridPen = new Pen(RenderHelpers.FindBrush(this, StringTable.aRO()));
        var markPen = new Pen(RenderHelpers.FindBrush(this, StringTable.aRQ()), 1, new DashStyle(new double[] { 2, 3 }, 0));
        double xMin = 78, width = Bounds.Width - xMin - 17;
        int splits = width >= 470 ? 4 : 2;
        for (int bi = 0; bi < _bands.Length; bi++)
        {
            var rows = _bands[bi];
            double ySeed = ChieuCocX + bi * KhoangCach;
            // Each band's plot area is the 54 px between offsets 13 and 67 from the band's top.
            double yMin = ySeed + 13, yMax = ySeed + 67;
            double vMin = double.PositiveInfinity, vMax = double.NegativeInfinity;
            // Rows without Min add nothing to the range. If no row has one, vMin stays above vMax,
            // and the labels and lines are skipped.
            foreach (var row in rows) if (row.Min is double mn) { vMin = Math.Min(vMin, ConvertValue(mn, row.Seed)); vMax = Math.Max(vMax, ConvertValue(row.Max!.Value, row.Seed)); }
            for (int i = 0; i <= splits; i++) { double x = xMin + i * width / splits; context.DrawLine(gridPen, new Point(x, yMin), new Point(x, yMax)); }
            context.DrawLine(gridPen, new Point(xMin, yMin), new Point(xMin + width, yMin));
            context.DrawLine(gridPen, new Point(xMin, yMax), new Point(xMin + width, yMax));
            foreach (var marker in _markers)
                if (marker.time_ms >= _start && marker.time_ms <= _end)
                    context.DrawLine(markPen, new Point(X(marker.time_ms), yMin), new Point(X(marker.time_ms), yMax));
            context.DrawText(RenderHelpers.MakeText(GetUnitLabel(rows[0].Seed), 12, brush, 70, FontWeight.SemiBold, null), new Point(0, ySeed + 28));
            if (!(vMin > vMax))
            {
                context.DrawText(RenderHelpers.MakeText(FormatValue(vMax), 12, brush, 70, FontWeight.Normal, null), new Point(0, yMin - 7));
                // The minimum label is drawn only for a non-zero range, so a flat band shows one
                // value.
                if (vMax > vMin) context.DrawText(RenderHelpers.MakeText(FormatValue(vMin), 12, brush, 70, FontWeight.Normal, null), new Point(0, yMax - 7));
                foreach (var row in rows)
                {
                    var lineColor = GetColorBrush(this, _colors[row.Key]);
                    var linePen = new Pen(lineColor, 1.6);
                    Point? previous = null; bool dot = false;
                    foreach (var point in row.Points)
                    {
                        double value = ConvertValue(point.Value, row.Seed);
                        // A flat range puts every point on the band's middle line; otherwise vMax
                        // maps to yMin and vMin to yMax.
                        var current = new Point(X(point.Time), vMin == vMax ? (yMin + yMax) / 2 : yMax - (value - vMin) * (yMax - yMin) / (vMax - vMin));
                        // A point that starts a run (the first point, or one with BreakBefore)
                        // first emits a dot for the previous point if that point also started a
                        // run and was never joined. Isolated samples therefore still show.
                        if (point.BreakBefore || previous == null) { if (dot) context.DrawEllipse(lineColor, null, previous!.Value, 2.1, 2.1); dot = true; }
                        else { context.DrawLine(linePen, previous.Value, current); dot = false; }
                        previous = current;
                    }
                    if (dot) context.DrawEllipse(lineColor, null, previous!.Value, 2.1, 2.1);
                }
            }
        }
        for (int i = 0; i <= splits; i++)
        {
            var label = RenderHelpers.MakeText(((_start + i * (_end - _start) / splits) / 1000.0).ToString(StringTable.GetString187(), CultureInfo.InvariantCulture) + StringTable.GetString158(), 12, brush, FontWeight.Normal, null, 0.0);
            // The clamp keeps each centred label inside the control, which pulls the end ticks
            // inward.
            double x = Math.Clamp(xMin + i * width / splits - label.Width / 2, 0, Math.Max(0, Bounds.Width - label.Width));
            context.DrawText(label, new Point(x, Height - 25));
        }

        // X(t): mốc thời gian → hoành độ, dùng cho marker và điểm đo.
        double X(double time)
        {
            // With start 0, end 10000, xMin 78 and width 400, t = 5000 maps to 78 + 200 = 278.
            return xMin + (time - _start) * width / (_end - _start);
        }
    }

    private static string FormatValue(double value) { return value.ToString(StringTable.Nl(), CultureInfo.InvariantCulture); }
    private void OnThemeChanged(object? sender, EventArgs e) { InvalidateVisual(); }
}
