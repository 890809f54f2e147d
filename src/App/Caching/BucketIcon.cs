/*
 * Draws a flat bucket glyph, 16 px by default: a rounded-rectangle body in the lower half and a
 * handle of two short uprights joined by a half-ellipse. Both are stroked with one pen coloured by
 * Fill, or gray when Fill is null.
 */
namespace App.Caching;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

/// <summary>Biểu tượng nhỏ vẽ phẳng — thân chữ nhật bo góc + quai hình cung.</summary>
internal sealed class BucketIcon : Control
{
    public IBrush? Fill { get; set; }

    public BucketIcon()
    {
        Width = 16;
        Height = 16;
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        // Nét dày 12% chiều rộng, tối thiểu 1.2 px.
        var pen = new Pen(Fill ?? Brushes.Gray, Math.Max(1.2, width * 0.12), null, PenLineCap.Round, PenLineJoin.Miter);
        // The body spans 12–88% of the width and 44–96% of the height. The corner radius reuses
        // the 12% factor, so at 16 px both the radius and the stroke are 1.92.
        context.DrawRectangle(null, pen, new Rect(width * 0.12, height * 0.44, width * 0.76, height * 0.52), width * 0.12, width * 0.12);
        double w1 = width * 0.27, w2 = width * 0.73, topY = height * 0.35;
        var sg = new StreamGeometry();
        using (var ctx = sg.Open()) {
            ctx.BeginFigure(new Point(w1, height * 0.44), false);
            ctx.LineTo(new Point(w1, topY));
            // The x radius is exactly half the gap between the uprights, so the arc is a
            // half-ellipse that rises to 4% of the height.
            ctx.ArcTo(new Point(w2, topY), new Size((w2 - w1) / 2, height * 0.31), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(w2, height * 0.44));
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, pen, sg);
    }
}
