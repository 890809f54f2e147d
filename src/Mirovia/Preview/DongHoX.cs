/*
 * Draws a round gauge whose needle eases toward the value of an attached SignalMonitor. One static
 * DispatcherTimer, shared by every instance, calls AnimateStep on each gauge listed in _song. A
 * gauge joins that list when it is attached to the visual tree and leaves it when detached, and
 * the timer stops once the list is empty. AnimateStep moves the displayed value _hien part of the
 * way toward the target and invalidates; Render then draws the face, value arc, ticks, needle, hub
 * and text around it. The face and tick layers are recorded into DrawingGroups keyed by a
 * RenderKey and rebuilt only when that key changes, unless TuKiemVeTrucTiep makes Render draw them
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using App.Caching;
using Dashboard;
using Resources;

namespace Mirovia.Preview;

// Đồng hồ đo cổ điển: vòng cung quét theo giá trị.
public sealed class DongHoX : Control, IGradeInfo
{
    // Timer toàn cục: 1 nhịp/30ms (33fps) thay vì 1 timer mỗi đồng hồ.
    private static readonly DispatcherTimer _nhip = new DispatcherTimer
    { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Gauges currently in the visual tree. The tick loops over a ToArray copy, so attaching or
    /// detaching during a tick does not break the enumeration.
    /// </summary>
    private static readonly List<DongHoX> _song = new List<DongHoX>();

    /// <summary>
    /// Every drawing and animation path returns early while this is null.
    /// </summary>
    private SignalMonitor? _kim;
    /// <summary>
    /// NaN means the needle has not been placed yet. AnimateStep and Render both replace it with
    /// Min, so a newly assigned model sweeps up from the start of the scale.
    /// </summary>
    private double _hien = double.NaN;      // con kim đang hiển thị
    /// <summary>
    /// Holds every input the cached face and tick layers depend on. Record struct equality compares
    /// all fields, so a change in size, ChuMin, range, zone bounds, tick spacing, theme or any
    /// listed color rebuilds the cache. _hien is absent because the needle and value arc are
    /// redrawn on every render.
    /// </summary>
    private readonly record struct RenderKey(Size ControlSize, double FontScale, double Min, double Max, double RedZoneStart,
        double VungTu, double VungDen, double Vach, double Chia, bool Sang,
        Color CenterColor, Color CenterOuterColor, Color CenterTopColor, Color BackgroundColor, Color Vien, Color VienMo,
        Color Nhan, Color NeedleColor, Color ZoneColor, Color AlertColor);
    /// <summary>
    /// Null until the first cached render, so the first comparison with the key always builds the
    /// layers.
    /// </summary>
    private RenderKey? _matKey;
    private DrawingGroup? _matTinh, _vachTinh;
    /// <summary>
    /// Render stores the model's PhienBan here, and RefreshIfChanged invalidates only when the two
    /// differ.
    /// </summary>
    private int _veLuc = -1;                // phiên bản giá trị đã vẽ (chặn vẽ thừa)
    internal bool TuKiemVeTrucTiep; // true: vẽ thẳng lên DrawingContext, không dùng cache DrawingGroup
    /// <summary>
    /// Ratio as measured while the cached layers were built. A cache hit does not run DrawTicks, so
    /// this value is restored into Ratio instead.
    /// </summary>
    private double _coVach = double.MaxValue; // cỡ chữ nhỏ nhất của mặt tĩnh
    /// <summary>
    /// Smallest font size used by the last render. Render resets it to MaxValue and ScaleFont
    /// lowers it.
    /// </summary>
    public double Ratio { get; private set; }

    /// <summary>
    /// Lower bound for every font size that passes through ScaleFont.
    /// </summary>
    public double ChuMin { get; set; } = 10.2;

    static DongHoX()
    {
        // The handler is attached once for the type. Each tick runs inside
        // ErrorReporter.RunGuarded.
        _nhip.Tick += (_, __) => ErrorReporter.RunGuarded(() =>
        {
            foreach (DongHoX d in _song.ToArray()) d.AnimateStep();
        }, StringTable.GetString5383());
    }

    public DongHoX()
    {
        // MinWidth also sets the smallest square side that MeasureOverride returns.
        MinWidth = 60; MinHeight = 60;
        // Vẽ lại khi đổi theme.
        ActualThemeVariantChanged += OnThemeChanged;
        // Đồng hồ biến mất khỏi cây (tab chuyển, đóng preview) không được kéo timer mãi.
        AttachedToVisualTree += OnAttached;
        // These handlers keep _song and the shared timer in step with tree membership.
        DetachedFromVisualTree += OnDetached;
    }

    internal SignalMonitor? Model
    {
        get => _kim;
        // Resetting _hien to NaN makes the needle start again from Min for the new model.
        set { _kim = value; _hien = double.NaN; InvalidateVisual(); }
    }

    /// <summary>
    /// Sets the needle position without invalidating. The next tick or render uses this value as
    /// its starting point.
    /// </summary>
    internal void SetDisplayedValue(double c) => _hien = c;

    public void RefreshIfChanged()
    {
        SignalMonitor? k = _kim;
        // A cheap poll: it requests a redraw only when the model's version has moved since the
        // last Render recorded it.
        if (k != null && k.PhienBan != _veLuc) InvalidateVisual();
    }

    private void AnimateStep()
    {
        SignalMonitor? k = _kim;
        if (k == null) return;
        // The target is the value clamped to [Min, Max] when Co is true; otherwise it is Min.
        double muc = k.Co ? Math.Max(k.Min, Math.Min(k.Max, k.GiaTri)) : k.Min;
        if (double.IsNaN(_hien)) _hien = k.Min;
        double p = muc - _hien;
        // The snap threshold is 0.05% of the span; for a 0–200 range it is 0.1. Inside it the
        // needle jumps to the target and invalidates only if it actually moved, so a settled gauge
        // stops asking for redraws.
        if (Math.Abs(p) < (k.Max - k.Min) * 0.0005)
        {
            if (_hien != muc) { _hien = muc; InvalidateVisual(); }
            return;
        }
        // Exponential easing covers 28% of the remaining gap on each 30 ms tick. Going from 0
        // toward 100, the needle reads 28, then 48.16, then 62.68.
        _hien += p * 0.28;                 // chỉ xoay kim
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size s)
    {
        // An unbounded axis yields a square. With infinite width and a 100 height: rong=180,
        // cao=100, c=100, giving 100×100. With a 300 width and infinite height, the result is
        // 300×300. When both axes are finite, the size is returned unchanged.
        double rong = double.IsInfinity(s.Width) ? 180 : s.Width;
        double cao = double.IsInfinity(s.Height) ? rong : s.Height;
        double c = Math.Max(MinWidth, Math.Min(rong, cao));
        return new Size(double.IsInfinity(s.Width) ? c : rong,
                        double.IsInfinity(s.Height) ? c : cao);
    }

    // Góc bắt đầu và độ quét của thang (độ).
    private const double DAU = 135, QUET = 270;

    private double AngleOf(double v)
    {
        // The caller must have checked _kim for null; Render does this before any path that
        // reaches here.
        SignalMonitor k = _kim!;
        double x = (v - k.Min) / (k.Max - k.Min);
        // Maps a value onto 135°–405°, clamped at both ends. With Min 0 and Max 100, the value 50
        // gives a fraction of 0.5, so 135 + 135 = 270°.
        return DAU + QUET * Math.Max(0, Math.Min(1, x));
    }

    // Cỡ chữ không bao giờ dưới ChuMin; ghi lại cỡ nhỏ nhất đã dùng trong lần vẽ.
    private double ScaleFont(double io_cao)
    {
        // With a side of 80, a tick label would be 4.48; it is raised to the 10.2 floor.
        double co = Math.Max(io_cao, ChuMin);
        if (co < Ratio) Ratio = co;
        return co;
    }

    public override void Render(DrawingContext g)
    {
        SignalMonitor? model = _kim;
        if (model == null) return;
        // Recording the version here stops RefreshIfChanged from invalidating again for the same
        // data.
        _veLuc = model.PhienBan;
        if (double.IsNaN(_hien)) _hien = model.Min;

        bool sang = RenderHelpers.IsLightTheme(this);
        double cw = Bounds.Width, ch = Bounds.Height, canh = Math.Min(cw, ch);
        // Below a 40 px side nothing is drawn, and Ratio keeps its previous value.
        if (canh < 40) return;
        Ratio = double.MaxValue;
        Point center = new Point(cw / 2, ch / 2);
        // With a 200 px side: radius is 91, rCung is about 77.8 and day is about 4.73.
        double radius = canh * 0.455;              // bán kính mặt
        Color centerColor = RenderHelpers.GetColor(this, StringTable.GetString4496()),
              centerOuterColor = RenderHelpers.GetColor(this, StringTable.GetString4497()),
              centerTopColor = RenderHelpers.GetColor(this, StringTable.GetString4498()),
              darkBackgroundColor = RenderHelpers.GetColor(this, StringTable.GetString4515()),
              vien = RenderHelpers.GetColor(this, StringTable.GetString4499());
        Color vienMo = RenderHelpers.GetColor(this, StringTable.GetString4500());
        Color mauSo = RenderHelpers.GetColor(this, StringTable.GetString4501());
        Color nhan = RenderHelpers.GetColor(this, StringTable.GetString4502());
        Color needleColor = RenderHelpers.GetColor(this, StringTable.GetString4503());
        Color mauPhu = RenderHelpers.GetColor(this, StringTable.GetString4504());
        Color mauCung = RenderHelpers.GetColor(this, StringTable.GetString4505());
        Color greenZoneColor = RenderHelpers.GetColor(this, StringTable.GetString4507()),
              alertColor = RenderHelpers.GetColor(this, StringTable.GetString4510()),
              vang = RenderHelpers.GetColor(this, StringTable.GetString4508()),
              tY = RenderHelpers.GetColor(this, StringTable.GetString4511());
        Color AdjustColorForAlert(Color d)                   // báo động: con kim cũng đổi màu
        {
            // A BaoDong of 2 or more gives alertColor, 1 gives vang, and any other value keeps the
            // given color.
            return model.BaoDong >= 2 ? alertColor : model.BaoDong == 1 ? vang : d;
        }

        double rCung = radius * 0.855;            // bán kính cung/vạch
        double day = Math.Max(2, radius * 0.052);  // độ dày mảng màu trên thang

        // ChuMin fills the FontScale slot because it changes the tick label sizes baked into the
        // cache.
        RenderKey khoa = new RenderKey(Bounds.Size, ChuMin, model.Min, model.Max, model.DoTu, model.VungTu, model.VungDen,
            model.Range.Vach, model.Range.ChiaNhan,
            sang, centerColor, centerOuterColor, centerTopColor, darkBackgroundColor, vien, vienMo, nhan, needleColor, greenZoneColor, alertColor);

        // Mặt đồng hồ tĩnh (nền+vạch) không phụ thuộc _hien: ghi vào DrawingGroup rồi mới
        // vẽ; chỉ dựng lại khi khóa (kích thước, màu, thang) đổi.
        if (TuKiemVeTrucTiep)
        {
            // In direct mode the ticks are drawn later, after the value arc.
            DrawFace(g);
        }
        else
        {
            // Ratio was just reset, so after the rebuild _coVach holds the smallest tick-label
            // size.
            if (_matKey != khoa)
            {
                _matTinh = new DrawingGroup();
                using (DrawingContext cx = _matTinh.Open()) DrawFace(cx);
                _vachTinh = new DrawingGroup();
                using (DrawingContext cx = _vachTinh.Open()) DrawTicks(cx);
                _coVach = Ratio;
                _matKey = khoa;
            }
            // Restoring the size keeps Ratio correct on cache hits, where no tick label is drawn.
            Ratio = _coVach;
            _matTinh!.Draw(g);
        }

        // Cung giá trị (trên nền, dưới lớp vạch).
        if (model.Co && _hien > model.Min)
        {
            // The arc is skipped unless it sweeps more than 0.3° past the start. Otherwise a
            // round-capped pen would paint a dot at Min for values barely above it.
            const double POT = 0.3;
            double tm = AngleOf(_hien);
            if (tm - DAU > POT)
                g.DrawGeometry(null, new Pen(RenderHelpers.Brush(RenderHelpers.WithAlpha(AdjustColorForAlert(mauCung), 210)), day, null, PenLineCap.Round, PenLineJoin.Miter, 10),
                    RenderHelpers.Arc(center, rCung, DAU, tm));
        }

        // Ticks go after the value arc so that the arc stays beneath them.
        if (TuKiemVeTrucTiep) DrawTicks(g);
        else _vachTinh!.Draw(g);

        // Kim + con ngươi giữa mặt
        double th = AngleOf(_hien) * Math.PI / 180.0;
        // The needle is a triangle. t3 is the tip at 0.9 of rCung along th. t1 and t2 sit bi
        // either side of the center along the perpendicular du. A dot of radius bi is drawn rv
        // behind the center on the opposite side.
        double lk = rCung * 0.900, du = th + Math.PI / 2;
        double bi = Math.Max(1.4, radius * 0.026), rv = rCung * 0.160;
        Point t1 = new Point(center.X + Math.Cos(du) * bi, center.Y + Math.Sin(du) * bi);
        Point t2 = new Point(center.X - Math.Cos(du) * bi, center.Y - Math.Sin(du) * bi);
        Point t3 = new Point(center.X + Math.Cos(th) * lk, center.Y + Math.Sin(th) * lk);
        // The shadow is the same triangle shifted down and right by bongO. It is darker on the
        // dark theme (alpha 90 instead of 40).
        double bongO = Math.Max(1, radius * 0.020);           // bóng kim
        g.DrawGeometry(RenderHelpers.Brush(Color.FromArgb((byte)(sang ? 40 : 90), 0, 0, 0)), null,
            NeedleShape(t1 + new Point(bongO, bongO), t2 + new Point(bongO, bongO), t3 + new Point(bongO, bongO)));
        // The needle takes the alert color only when Co is true; otherwise it uses needleColor.
        IBrush kimB = RenderHelpers.Brush(model.Co ? AdjustColorForAlert(tY) : needleColor);
        g.DrawGeometry(kimB, null, NeedleShape(t1, t2, t3));
        g.DrawEllipse(kimB, null, new Point(center.X - Math.Cos(th) * rv, center.Y - Math.Sin(th) * rv), bi, bi);
        // Hub: vòng ngoài + chấm màu nền.
        double ru = radius * 0.062;
        // The hub is a disc in the arc color with a smaller disc in the background color on top,
        // at 0.42 of its radius.
        g.DrawEllipse(RenderHelpers.Brush(mauCung), null, center, ru, ru);
        g.DrawEllipse(RenderHelpers.Brush(darkBackgroundColor), null, center, ru * 0.42, ru * 0.42);

        // This label appears only when ChiaNhan exceeds 1; the tick labels are divided by the same
        // factor.
        if (model.Range.ChiaNhan > 1)
            RenderHelpers.DrawCentered(g, RenderHelpers.MakeText(StringTable.GetString4354() + model.Range.ChiaNhan.ToString(StringTable.GetString182(), CultureInfo.InvariantCulture),
                ScaleFont(canh * 0.038), RenderHelpers.Brush(mauPhu), FontWeight.Normal, null, FontStretch.Normal),
                new Point(center.X, center.Y + radius * 0.25));

        // Formatted with Range.DinhDang in the invariant culture. When Co is false, a fixed table
        // string is shown instead.
        string giaTri = model.Co ? model.GiaTri.ToString(model.Range.DinhDang, CultureInfo.InvariantCulture) : StringTable.GetString3021();
        double coSo = ScaleFont(canh * 0.112);
        double rongSo = RenderHelpers.TextWidth(giaTri, coSo, FontWeight.SemiBold, null);
        double caoSo = RenderHelpers.TextHeight(coSo, FontWeight.SemiBold, null);
        // Centered by hand: x is shifted by half the measured width, y by half the line height
        // around 0.47 radius below the center.
        RenderHelpers.DrawText(g, giaTri, coSo, RenderHelpers.Brush(model.Co ? AdjustColorForAlert(mauSo) : needleColor),
            center.X - rongSo / 2, center.Y + radius * 0.47 - caoSo / 2, FontWeight.SemiBold, null);

        RenderHelpers.DrawCentered(g, RenderHelpers.MakeText(model.Ten, ScaleFont(canh * 0.047), RenderHelpers.Brush(nhan), radius * 1.5, FontWeight.Bold, null),
            new Point(center.X, center.Y + radius * 0.7));

        // When Co is true this line holds DonVi alone. Otherwise it is DonVi plus a separator, or
        // another table string if DonVi is empty, followed by a further suffix.
        string dong = model.Co ? model.DonVi
            : (model.DonVi.Length > 0 ? model.DonVi + StringTable.GetString152() : StringTable.GetString9()) + StringTable.GetString1076();
        // An alarm with a reason replaces the line with the unit prefix plus LyDoBaoDong, even
        // when Co is true.
        if (model.BaoDong > 0 && model.LyDoBaoDong.Length > 0)
            dong = (model.DonVi.Length > 0 ? model.DonVi + StringTable.GetString152() : StringTable.GetString9()) + model.LyDoBaoDong;
        RenderHelpers.DrawCentered(g, RenderHelpers.MakeText(dong, ScaleFont(canh * 0.042),
            RenderHelpers.Brush(model.BaoDong > 0 ? AdjustColorForAlert(mauPhu) : mauPhu), radius * 1.2, FontWeight.Normal, null),
            new Point(center.X, center.Y + radius * 0.84));

        // ---- các tầng vẽ tĩnh: dùng chung cho cả DrawingGroup và vẽ trực tiếp ----
        void DrawFace(DrawingContext dc)
        {
            // Thân đồng hồ: nền gradient + vành viền.
            var rg = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.375, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(sang ? centerColor : centerTopColor, 0),
                    new GradientStop(sang ? centerOuterColor : darkBackgroundColor, 1),
                },
            };
            // The gradient origin sits above the center, so the light part of the gradient is
            // shifted toward the top.
            dc.DrawEllipse(rg, null, center, radius, radius);
            // The rim width scales with the side, is thicker on the light theme and is never under
            // 1.
            dc.DrawEllipse(null, new Pen(RenderHelpers.Brush(vien), Math.Max(1, canh * (sang ? 0.011 : 0.007))), center, radius, radius);

            // Vùng bình thường (xanh), nền thang, rồi vùng đỏ từ DoTu.
            if (!double.IsNaN(model.VungTu) && !double.IsNaN(model.VungDen) && model.VungDen > model.VungTu)
            {
                // Drawn only when both bounds are numbers and ordered. A wide translucent stroke
                // under a solid one forms a halo around the zone.
                var hg = RenderHelpers.Arc(center, rCung, AngleOf(model.VungTu), AngleOf(model.VungDen));
                dc.DrawGeometry(null, new Pen(RenderHelpers.Brush(RenderHelpers.WithAlpha(greenZoneColor, 70)), day * 2.1), hg);
                dc.DrawGeometry(null, new Pen(RenderHelpers.Brush(greenZoneColor), day), hg);
            }
            // The track spans the full 270° sweep.
            dc.DrawGeometry(null, new Pen(RenderHelpers.Brush(vienMo), day), RenderHelpers.Arc(center, rCung, DAU, DAU + QUET));
            // The red band runs from DoTu to Max, drawn only when DoTu is a number below Max.
            if (!double.IsNaN(model.DoTu) && model.DoTu < model.Max)
                dc.DrawGeometry(null, new Pen(RenderHelpers.Brush(RenderHelpers.WithAlpha(alertColor, 190)), day),
                    RenderHelpers.Arc(center, rCung, AngleOf(model.DoTu), AngleOf(model.Max)));
        }

        void DrawTicks(DrawingContext dc)
        {
            double coChu = ScaleFont(canh * 0.056);
            var butChinh = new Pen(RenderHelpers.Brush(nhan), Math.Max(1, radius * 0.02));
            var butPhu = new Pen(RenderHelpers.Brush(needleColor), Math.Max(1, radius * 0.01));
            // The step is half the major spacing, so every other tick is major. With Min 0 and
            // Vach 20, ticks fall at 0, 10, 20… and majors at 0, 20, 40….
            double buoc = model.Range.Vach / 2;
            IBrush chu = RenderHelpers.Brush(nhan);
            // The 0.1%-of-Vach slack keeps rounding drift from dropping the tick at Max.
            for (double v = model.Min; v <= model.Max + model.Range.Vach * 0.001; v += buoc)
            {
                double phan = (v - model.Min) % model.Range.Vach;
                // A remainder near 0 or near Vach both count as major, which absorbs floating
                // error on either side.
                bool chinh = phan < model.Range.Vach * 0.001 || Math.Abs(phan - model.Range.Vach) < model.Range.Vach * 0.001;
                double gocV = AngleOf(v);
                // Majors start at 0.885 of rCung and minors at 0.935; both end at 0.965.
                dc.DrawLine(chinh ? butChinh : butPhu,
                    RenderHelpers.OnCircle(center, rCung * (chinh ? 0.885 : 0.935), gocV),
                    RenderHelpers.OnCircle(center, rCung * 0.965, gocV));
                // The label is the value divided by ChiaNhan, placed at 0.78 of rCung.
                if (chinh)
                    RenderHelpers.DrawCentered(dc, RenderHelpers.MakeText((v / model.Range.ChiaNhan).ToString(StringTable.GetString182(), CultureInfo.InvariantCulture),
                        coChu, chu, FontWeight.Normal, null, 0d), RenderHelpers.OnCircle(center, rCung * 0.78, gocV));
            }
        }
    }

    private static StreamGeometry NeedleShape(Point a, Point b, Point c)
    {
        // Builds a closed, filled triangle from the three points.
        var dem = new StreamGeometry();
        using (var skc = dem.Open())
        {
            skc.BeginFigure(a, true);
            skc.LineTo(b);
            skc.LineTo(c);
            skc.EndFigure(true);
        }
        return dem;
    }

    private void OnThemeChanged(object? o, EventArgs e) => InvalidateVisual();
    private void OnAttached(object? c, VisualTreeAttachmentEventArgs d)
    {
        // The Contains check keeps a re-attached gauge from being listed twice.
        if (!_song.Contains(this)) _song.Add(this);
        if (!_nhip.IsEnabled) _nhip.Start();
    }
    private void OnDetached(object? c, VisualTreeAttachmentEventArgs d)
    {
        _song.Remove(this);
        // The timer stops when the last gauge detaches, and the next attach starts it again.
        if (_song.Count == 0) _nhip.Stop();
    }
}
