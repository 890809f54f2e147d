namespace Dashboard;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

/// <summary>Lớp nền cho các biểu đồ canvas: co cỡ chữ, lấy màu theo theme.</summary>
internal abstract class ChartBase : Control, App.Caching.IGradeInfo
{
    /// <summary>Cỡ chữ sàn (px).</summary>
    public double ChuMin { get; set; } = 10.2;

    protected ChartBase()
    {
        ActualThemeVariantChanged += OnThemeChanged;
    }

    /// <summary>Cỡ chữ nhỏ nhất đã dùng trong lần vẽ gần nhất.</summary>
    public double Ratio { get; protected set; }

    /// <summary>
    /// The requested size is raised to ChuMin, and the smallest result is recorded in Ratio.
    /// </summary>
    protected double FitFontSize(double size)
    {
        double fitted = Math.Max(ChuMin, size);
        if (fitted < Ratio)
        {
            Ratio = fitted;
        }
        return fitted;
    }

    protected Color ResolveColor(string key) => App.Caching.RenderHelpers.GetColor(this, key);

    protected override Size MeasureOverride(Size s)
    {
        // Defaults apply when the layout offers unbounded space: 160x64.
        return new Size(double.IsInfinity(s.Width) ? 160.0 : s.Width, double.IsInfinity(s.Height) ? 64.0 : s.Height);
    }
    private void OnThemeChanged(object? sender, EventArgs e) { InvalidateVisual(); }
}
