/*
 * Drawing helpers for the custom controls. Brushes and colours are looked up in the control's
 * current theme variant, with grey when the key is missing. Angles are turned into points and
 * clockwise arcs, and FormattedText is built from size, weight, family and an optional wrap width;
 * the other MakeText overloads all call the first one.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace App.Caching;

/// <summary>Theme resources, colours, geometry and text for the drawn controls.</summary>
internal static class RenderHelpers
{
    /// <summary>The font for digits.</summary>
    internal static readonly FontFamily ChuSo = new FontFamily("DejaVu Sans Mono, Consolas, monospace");

    /// <summary>
    /// Any variant other than Dark counts as light, including Default.
    /// </summary>
    internal static bool IsLightTheme(Control c) => c.ActualThemeVariant != ThemeVariant.Dark;

    /// <summary>The brush under a resource key for the control's theme; grey when there is none.</summary>
    internal static IBrush FindBrush(Control c, string key) =>
        c.TryFindResource(key, c.ActualThemeVariant, out var v) && v is IBrush b ? b : Brushes.Gray;

    /// <summary>
    /// A missing key and a brush that is not a solid colour both give grey.
    /// </summary>
    internal static Color GetColor(Control c, string key) => FindBrush(c, key) is ISolidColorBrush s ? s.Color : Colors.Gray;

    internal static IBrush Brush(Color color) => new SolidColorBrush(color);

    /// <summary>
    /// Keeps R, G and B and replaces only alpha, so alpha 128 on opaque red gives half-transparent
    /// red.
    /// </summary>
    internal static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>The point at an angle in degrees (0 to the right, clockwise on screen).</summary>
    internal static Point OnCircle(Point center, double radius, double degrees)
    {
        // Converts degrees to radians. Screen Y grows downward, so with centre (0,0) and radius
        // 10, 90° gives (0,10), directly below the centre.
        double r = degrees * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(r), center.Y + radius * Math.Sin(r));
    }

    /// <summary>An open arc from one angle to another, clockwise.</summary>
    internal static Geometry Arc(Point center, double radius, double fromDegrees, double toDegrees)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(OnCircle(center, radius, fromDegrees), false);
            // The large-arc flag is set when the clockwise span exceeds 180°, so 135° to 405°
            // spans 270° and takes the long way. A span of 180° or less takes the short arc. The
            // figure is left open for stroking, not filling.
            ctx.ArcTo(OnCircle(center, radius, toDegrees), new Size(radius, radius), 0, toDegrees - fromDegrees > 180, SweepDirection.Clockwise);
            ctx.EndFigure(false);
        }
        return g;
    }

    /// <summary>Text of one size, weight and family; a positive width wraps it.</summary>
    internal static FormattedText MakeText(string text, double size, IBrush brush, double maxWidth, FontWeight weight, FontFamily? family)
    {
        var t = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(family ?? FontFamily.Default, FontStyle.Normal, weight), size, brush);
        // A width of 0 or below leaves the text on one unwrapped line.
        if (maxWidth > 0) t.MaxTextWidth = maxWidth;
        return t;
    }
    internal static FormattedText MakeText(string text, double size, IBrush brush, FontWeight weight, FontFamily? family, double maxWidth) =>
        MakeText(text, size, brush, maxWidth, weight, family);
    internal static FormattedText MakeText(string text, double size, IBrush brush, FontWeight weight, FontFamily? family, FontStretch stretch) =>
        MakeText(text, size, brush, 0, weight, family);

    /// <summary>
    /// Offsets by half the measured width and height, so the text's box centre lands on the point.
    /// </summary>
    internal static void DrawCentered(DrawingContext g, FormattedText text, Point center) =>
        g.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));

    internal static void DrawText(DrawingContext g, string text, double size, IBrush brush, double x, double y, FontWeight weight, FontFamily? family) =>
        g.DrawText(MakeText(text, size, brush, 0, weight, family), new Point(x, y));

    /// <summary>
    /// Trailing spaces are included, so "12 " measures wider than "12".
    /// </summary>
    internal static double TextWidth(string text, double size, FontWeight weight, FontFamily? family) =>
        MakeText(text, size, Brushes.Black, 0, weight, family).WidthIncludingTrailingWhitespace;

    /// <summary>
    /// Measures one "0", giving a line height for the font that does not depend on the text later
    /// drawn.
    /// </summary>
    internal static double TextHeight(double size, FontWeight weight, FontFamily? family) =>
        MakeText("0", size, Brushes.Black, 0, weight, family).Height;
}
