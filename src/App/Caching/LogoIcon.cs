/*
 * Paints a logo IconSize pixels tall: a rounded square with a parsed arc path, a needle and a hub,
 * drawn in a 64-unit design space, followed by six letters to its right. MeasureLetters builds the
 * letter glyphs for both MeasureOverride and Render, so the reported width matches what is
 * painted. A theme change forces a repaint because the letter colour depends on the theme.
 */
namespace App.Caching;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Resources;
using System;
using System.Globalization;

/// <summary>Biểu tượng thương hiệu — ô vuông bo góc với cung và kim, kèm 6 chữ cái.</summary>
internal sealed class LogoIcon : Control
{
    public double IconSize { get; set; } = 40;
    private static readonly Color XanhDau = Color.FromRgb(13, 95, 122);
    private static readonly Color KimVang = Color.FromRgb(240, 180, 41);
    private static readonly Geometry CUNG = Geometry.Parse(StringTable.ars());

    public LogoIcon() { ActualThemeVariantChanged += OnThemeChanged; }
    private void OnThemeChanged(object? sender, EventArgs e) { InvalidateVisual(); }

    /// <summary>Đo 6 chữ cái của nhãn, trả về tổng chiều rộng.</summary>
    private double MeasureLetters(out FormattedText[] letters)
    {
        string text = StringTable.arr(), fontName = StringTable.arS();
        letters = new FormattedText[6];
        // The font size makes 0.46·IconSize equal to 70% of it; at the default 40 this gives about
        // 26.3.
        double total = 0; double fontSize = this.IconSize * 0.46 / 0.7;
        for (int i = 0; i < 6; i++)
        {
            // The label string must have at least six characters, because each one is taken with
            // Substring. Light themes use a resource brush and other themes use white.
            letters[i] = new FormattedText(text.Substring(i, 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily(fontName), FontStyle.Normal, FontWeight.Black, FontStretch.Normal), fontSize, RenderHelpers.IsLightTheme(this) ? RenderHelpers.FindBrush(this, StringTable.aRo()) : Brushes.White);
            // A gap of 16% of the font size follows every letter except the last.
            total += letters[i].WidthIncludingTrailingWhitespace + ((i < 5) ? (fontSize * 0.16) : 0);
        }
        return total;
    }

    protected override Size MeasureOverride(Size s)
    {
        // IconSize·1.36 reserves the square plus a gap before the letters, and 2 px pads the end.
        return new Size(IconSize * 1.36 + MeasureLetters(out _) + 2, IconSize);
    }

    public override void Render(DrawingContext context)
    {
        // Divides by 64 so that the 60-unit square at offset 2 fills the icon height.
        double scale = IconSize / 64;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
        {
            context.DrawRectangle(new SolidColorBrush(XanhDau), null, new Rect(2, 2, 60, 60), 14, 14);
            context.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(235, 255, 255, 255), 1), 5, null, PenLineCap.Round, PenLineJoin.Miter), CUNG);
            context.DrawLine(new Pen(new SolidColorBrush(KimVang), 5.5, null, PenLineCap.Round, PenLineJoin.Miter), new Point(32, 35), new Point(44.5, 20.5));
            context.DrawEllipse(Brushes.White, null, new Point(32, 35), 5, 5);
        }
        FormattedText[] letters;
        this.MeasureLetters(out letters);
        // The letters are drawn outside the scale transform, in real pixels. This y puts the
        // baseline at (IconSize + 0.46·IconSize)/2, centring a cap band of 0.46·IconSize; at 40
        // the baseline lands at 29.2.
        double fontSize = IconSize * 0.46 / 0.7, x = IconSize * 1.36, y = (IconSize - IconSize * 0.46) / 2 - (letters[0].Baseline - IconSize * 0.46);
        for (int i = 0; i < 6; i++)
        {
            context.DrawText(letters[i], new Point(x, y));
            x += letters[i].WidthIncludingTrailingWhitespace + fontSize * 0.16;
        }
    }
}
