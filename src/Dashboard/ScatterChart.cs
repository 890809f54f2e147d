/*
 * Plots the Kw and Nm series of a prepared ChartData against Rpm, with Kw on the left scale and Nm
 * on the right. Render fills the background and then either shows the data's ChuTrong text alone
 * or draws the grid, the labels, both series through DrawSeries, a title and a footer. The local
 * map functions scale ChartData's 0–1 fractions over the plot area. Ratio is reset each pass, so
 * FitFontSize leaves the smallest font size used.
 */
namespace Dashboard;

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Alerts;
using App.Caching;
using J1939Frames;
using Resources;

/// <summary>Biểu đồ 2 trục — Công suất + Mô-men theo Vòng tua (tua tăng dần sang phải).</summary>
internal sealed class ScatterChart : ChartBase
{
    private ChartData _data = ChartData.FromSource(null);
    internal ChartData Data => _data;

    public void LoadSource(ChartSource c) { _data = ChartData.FromSource(c); InvalidateVisual(); }
    /// <summary>
    /// A null argument falls back to the same empty data that a new control starts with.
    /// </summary>
    internal void SetData(ChartData c) { _data = c ?? ChartData.FromSource(null); InvalidateVisual(); }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        // Starting at MaxValue lets FitFontSize lower Ratio to the smallest size requested during
        // this pass.
        Ratio = double.MaxValue;
        context.DrawRectangle(RenderHelpers.FindBrush(this, StringTable.aRl()), null, new Rect(0, 0, width, height));
        // The background is filled even when the control is too small for anything else.
        if (width < 80 || height < 60) { return; }

        ChartData data = _data;

        IBrush textBrush = RenderHelpers.FindBrush(this, StringTable.aRP()), titleBrush = RenderHelpers.FindBrush(this, StringTable.aRo()),
               kwBrush = RenderHelpers.FindBrush(this, StringTable.aRq()), nmBrush = RenderHelpers.FindBrush(this, StringTable.aRS());
        double bodySize = FitFontSize(14), smallSize = FitFontSize(12.7), titleSize = FitFontSize(18);

        // Không có dữ liệu — 1 ô chữ tối giản
        if (data.ChuTrong != null)
        {
            // A non-null ChuTrong replaces the whole chart with this centred, wrapped text.
            FormattedText emptyText = RenderHelpers.MakeText(data.ChuTrong, bodySize, textBrush, FontWeight.Normal, null, FontStretch.Normal);
            emptyText.MaxTextWidth = Math.Max(1, width - 20); emptyText.TextAlignment = TextAlignment.Center;
            context.DrawText(emptyText, new Point(10, (height - emptyText.Height) / 2));
            return;
        }

        // The 56 px side margins hold the two value scales, and the 52 px bottom margin holds the
        // Rpm labels and the footer.
        double plotLeft = 56; double rightMargin = 56; double plotTop = 30; double bottomMargin = 52;
        double vungW = width - plotLeft - rightMargin; double vungH = height - plotTop - bottomMargin;
        // A 400 × 300 control gives a 288 × 218 plot. Below 20 px in either direction, nothing
        // more is drawn.
        if (vungW < 20 || vungH < 20) { return; }

        Func<double, double> mapX = MapX, mapY = MapY, mapSecondaryY = MapSecondaryY;
        Pen pen = new Pen(RenderHelpers.FindBrush(this, StringTable.aRn()));

        // Lưới ngang (Công suất · Mô-men) + nhãn trục
        for (int k = 0; k <= 4; k++)
        {
            // k = 0 is the top line, so NhanKw[0] and NhanNm[0] label the top, and both arrays
            // need at least five entries. Rounding and then adding 0.5 centres a 1 px line on a
            // pixel.
            double y = Math.Round(plotTop + vungH * k / 4.0) + 0.5;
            context.DrawLine(pen, new Point(plotLeft, y), new Point(width - rightMargin, y));
            FormattedText kwLabel = RenderHelpers.MakeText(data.NhanKw[k], smallSize, kwBrush, FontWeight.Normal, null, FontStretch.Normal);
            context.DrawText(kwLabel, new Point(4, y - kwLabel.Height / 2.0));
            FormattedText nmLabel = RenderHelpers.MakeText(data.NhanNm[k], smallSize, nmBrush, FontWeight.Normal, null, FontStretch.Normal);
            context.DrawText(nmLabel, new Point(width - rightMargin + 6, y - nmLabel.Height / 2.0));
        }
        // Lưới dọc + nhãn trục Vòng tua
        foreach (int rpm in data.MocRpm)
        {
            double x = Math.Round(mapX(rpm)) + 0.5;
            context.DrawLine(pen, new Point(x, plotTop), new Point(x, plotTop + vungH));
            FormattedText rpmLabel = RenderHelpers.MakeText(rpm.ToString(), smallSize, textBrush, FontWeight.Normal, null, FontStretch.Normal);
            context.DrawText(rpmLabel, new Point(x - rpmLabel.Width / 2.0, plotTop + vungH + 4));
        }
        context.DrawLine(new Pen(textBrush), new Point(plotLeft, plotTop + vungH), new Point(width - rightMargin, plotTop + vungH));
        // Tên 2 trục + nhãn Vòng tua
        context.DrawText(RenderHelpers.MakeText(StringTable.Gb(), smallSize, kwBrush, FontWeight.Normal, null, FontStretch.Normal), new Point(4, 6));
        context.DrawText(RenderHelpers.MakeText(StringTable.kM(), smallSize, nmBrush, FontWeight.Normal, null, FontStretch.Normal), new Point(width - rightMargin + 6, 6));
        context.DrawText(RenderHelpers.MakeText(data.NhanRpm, smallSize, textBrush, FontWeight.Normal, null, FontStretch.Normal), new Point(width - rightMargin + 6, plotTop + vungH + 4));

        // The Kw series is drawn first, so Nm markers paint over it where the two overlap.
        DrawSeries(context, data.Diem, mapX, mapY, kwBrush, true);
        DrawSeries(context, data.Diem, mapX, mapSecondaryY, nmBrush, false);

        // With CoDinh set, the title is large and bold and a dashed line marks RpmDinh; otherwise
        // ChuDinh is plain body text.
        if (data.CoDinh)
        {
            context.DrawText(RenderHelpers.MakeText(data.ChuDinh, titleSize, titleBrush, width - plotLeft - 12, FontWeight.Bold, null), new Point(plotLeft + 6, 4));
            double peakX = mapX(data.RpmDinh);
            context.DrawLine(new Pen(kwBrush, 1, new DashStyle(new double[] { 4, 2 }, 0)), new Point(peakX, plotTop), new Point(peakX, plotTop + vungH));
        }
        else
        {
            context.DrawText(RenderHelpers.MakeText(data.ChuDinh, bodySize, textBrush, width - plotLeft - 12, FontWeight.Normal, null), new Point(plotLeft + 6, 6));
        }

        context.DrawText(RenderHelpers.MakeText(data.ChuChan, smallSize, textBrush, width - plotLeft - 12, FontWeight.Normal, null), new Point(plotLeft + 6, height - 22));

        // With a plot width of 288, a fraction of 0.5 maps to 56 + 144 = 200.
        double MapX(double value) { return plotLeft + data.RpmFraction(value) * vungW; }
        // The y axis is flipped so that fraction 1 is the top; with a height of 218, 0.25 maps to
        // 30 + 218 − 54.5 = 193.5.
        double MapY(double value) { return plotTop + (vungH - data.PowerFraction(value) * vungH); }
        double MapSecondaryY(double value) { return plotTop + (vungH - data.TorqueFraction(value) * vungH); }
    }

    private static void DrawSeries(DrawingContext context, List<DataPoint> points, Func<double, double> mapX, Func<double, double> mapY, IBrush brush, bool useKw)
    {
        List<Point> list = new List<Point>();
        Pen pen = new Pen(brush, 1.2);
        foreach (DataPoint dataPoint in points)
        {
            Point point = new Point(mapX(dataPoint.Rpm), mapY(useKw ? dataPoint.Kw : dataPoint.Nm));
            // DuMau points are filled and collected for the polyline. Other points get a hollow
            // ring and no line.
            if (dataPoint.DuMau) { list.Add(point); context.DrawEllipse(brush, null, point, 3.2, 3.2); }
            else { context.DrawEllipse(null, pen, point, 2.8, 2.8); }
        }
        // The polyline needs at least two DuMau points and joins them in list order, passing over
        // any rings between them.
        if (list.Count > 1)
        {
            StreamGeometry streamGeometry = new StreamGeometry();
            using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                streamGeometryContext.BeginFigure(list[0], false);
                for (int i = 1; i < list.Count; i++) { streamGeometryContext.LineTo(list[i]); }
                streamGeometryContext.EndFigure(false);
            }
            context.DrawGeometry(null, new Pen(brush, 2.2, null, PenLineCap.Flat, PenLineJoin.Round), streamGeometry);
        }
    }
}
