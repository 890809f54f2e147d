/*
 * Home tab view, refreshed on each session update from the current sample. The constructor sorts
 * each entry of DiagnosticChecks.EntryTable into either a needle gauge or a label and value row,
 * keeping the entry with its view. Handle then evaluates each entry against the sample through one
 * shared DiagnosticChecks instance. It pushes the results into the gauges and rows, along with the
 * engine-speed gauge and the vehicle info rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Alerts;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;
using Resources;

namespace Dashboard;

/// <summary>Home tab: the vehicle rows, a gauge for engine speed and each needle entry, and a row per check.</summary>
internal sealed class HomeScreen : UserControl, IResultSink
{
    readonly DiagnosticChecks _checks = new DiagnosticChecks();
    readonly Grid _vehicle = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14, RowSpacing = 3 };
    /// <summary>
    /// Each needle entry is kept with its monitor and gauge, so Handle can push readings without
    /// searching the panel.
    /// </summary>
    readonly List<(PidEntry Entry, SignalMonitor Model, DongHoX Gauge)> _gauges = new();
    readonly List<(PidEntry Entry, ValueRow Row, TextBlock Value)> _rows = new();
    /// <summary>
    /// Engine-speed gauge on a fixed 0–3000 rpm scale with marks every 500.
    /// </summary>
    readonly SignalMonitor _rpm = new SignalMonitor(FrameDecoder.EngineSpeed, Formatter.Localize("Vòng tua", "Engine speed"), "rpm",
        new GaugeScale { Min = 0, Max = 3000, Vach = 500, ChiaNhan = 100, VungDoTu = 2500, DonVi = "rpm" });

    internal HomeScreen()
    {
        var gauges = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
        gauges.Children.Add(new DongHoX { Model = _rpm, Width = 190, Height = 190 });
        var values = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14, RowSpacing = 3 };
        // Entries with ThayKim become gauges on a 0–100 scale; the rest become text rows.
        foreach (var e in DiagnosticChecks.EntryTable)
        {
            string ten = Formatter.Localize(e.NhanVi, e.NhanEn);
            if (e.ThayKim)
            {
                var model = new SignalMonitor(e.Khoa, ten, e.DvSi, new GaugeScale { Min = 0, Max = 100, Vach = 20, DonVi = UnitConverter.UnitLabel(e.DvSi) });
                var gauge = new DongHoX { Model = model, Width = 190, Height = 190 };
                _gauges.Add((e, model, gauge));
                gauges.Children.Add(gauge);
                continue;
            }
            var row = new ValueRow(e.Khoa, ten, new DisplayFormat(e.DinhDang, UnitConverter.UnitLabel(e.DvSi)));
            var value = new TextBlock { FontFamily = RenderHelpers.ChuSo, HorizontalAlignment = HorizontalAlignment.Right };
            values.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = ten };
            // The row index is _rows.Count before the add, so each grid row matches its list
            // position.
            Grid.SetRow(label, _rows.Count); Grid.SetRow(value, _rows.Count); Grid.SetColumn(value, 1);
            values.Children.Add(label); values.Children.Add(value);
            _rows.Add((e, row, value));
        }
        Content = new ScrollViewer
        {
            Content = new StackPanel { Margin = new Thickness(16), Spacing = 16, Children = { _vehicle, gauges, values } },
        };
    }

    public void Handle(SessionController session)
    {
        // With no sample, an empty Measurement stands in, so every reading comes out without a
        // value.
        var m = session.CurrentSample ?? new Measurement();
        // Without an active session, the info rows are built as a trial run.
        ShowVehicle(VehicleInfoFormatter.BuildInfoRows(m, session.ActiveSession?.ChayThu ?? true));
        // A missing engine speed shows as 0 and is marked not valid.
        _rpm.SetReading(m.VongQuay.Rpm ?? 0, m.VongQuay.Rpm.HasValue);
        foreach (var (e, model, gauge) in _gauges)
        {
            var v = _checks.EvaluateItem(m, e.Khoa, e.DvSi);
            // A reading counts as valid only when the evaluation is numeric.
            model.SetReading(v.So, v.Kieu == ValueKind.So);
            gauge.RefreshIfChanged();
        }
        foreach (var (e, row, value) in _rows)
        {
            row.ApplyResult(_checks.EvaluateItem(m, e.Khoa, e.DvSi));
            // The unit is added after a space only when the row has one.
            value.Text = row.DonVi.Length > 0 ? row.GiaTri + " " + row.DonVi : row.GiaTri;
            // Warning rows use the yellow brush; all others use the normal text brush.
            value.Foreground = RenderHelpers.FindBrush(this, row.CanhBao ? StringTable.BrushYellow() : StringTable.BrushText());
        }
    }

    void ShowVehicle(FaultInfo[] rows)
    {
        // Cells are created once, three per row, sized to the first call's row count; later calls
        // only rewrite text at index i*3 onward.
        if (_vehicle.Children.Count == 0)
            foreach (var _ in rows)
            {
                _vehicle.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                for (int c = 0; c < 3; c++)
                {
                    var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
                    Grid.SetRow(t, _vehicle.RowDefinitions.Count - 1); Grid.SetColumn(t, c);
                    _vehicle.Children.Add(t);
                }
            }
        // A missing value shows as a dash.
        for (int i = 0; i < rows.Length; i++)
        {
            ((TextBlock)_vehicle.Children[i * 3]).Text = rows[i].Nhan;
            ((TextBlock)_vehicle.Children[i * 3 + 1]).Text = rows[i].Value ?? "—";
            ((TextBlock)_vehicle.Children[i * 3 + 2]).Text = rows[i].Reason;
        }
    }
}
