/*
 * Test tab showing the guided test's steps, a drive-mode switch and the power and torque chart. At
 * construction it shows a test run loaded from the step file. Once a session is running, it shows
 * that session's analyzer run instead. On each update, Handle refreshes every step row in place
 * and reloads the chart. The mode switch asks the main window to change mode and switches back if
 * the change is refused.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;
using Resources;

namespace Dashboard;

/// <summary>Test tab: the guided test's steps, the drive-mode switch, and the power and torque chart.</summary>
internal sealed class TestStepView : UserControl, IResultSink
{
    readonly Grid _buoc = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 14, RowSpacing = 4 };
    /// <summary>
    /// The switch starts from the saved drive mode.
    /// </summary>
    readonly ToggleSwitch _cheDo = new ToggleSwitch
    {
        IsChecked = DriveModeSettings.TestDuong, OnContent = Formatter.Localize("Thử đường", "Road test"), OffContent = Formatter.Localize("Thử tại chỗ", "Stationary test"),
    };
    readonly TextBlock _thongBao = new TextBlock { TextWrapping = TextWrapping.Wrap };
    readonly ScatterChart _chart = new ScatterChart { Height = 320 };
    TestRun? _run;

    internal TestStepView()
    {
        _cheDo.IsCheckedChanged += (_, _) =>
        {
            bool muon = _cheDo.IsChecked == true;
            // Ignores changes that already match the saved mode, including the revert below, and
            // does nothing outside the main window.
            if (muon == DriveModeSettings.TestDuong || TopLevel.GetTopLevel(this) is not MainWindow w) return;
            if (!w.ApplyModeChange(muon))
            {
                // Set back once this handler has returned, so the switch's template follows.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _cheDo.IsChecked = DriveModeSettings.TestDuong);
                // The message stays until something else sets it.
                _thongBao.Text = Formatter.Localize("Không đổi chế độ khi phiên đang chạy", "The mode can't change while a run is going");
            }
        };
        Content = new ScrollViewer
        {
            Content = new StackPanel { Margin = new Thickness(16), Spacing = 12, Children = { _cheDo, _thongBao, _buoc, _chart } },
        };
        // Shows the steps from the file before any session exists, so the table is not empty.
        Show(new TestRun(StepStore.Load()));
    }

    public void Handle(SessionController session)
    {
        // Switches to the session's run only while a session is running and its run is a different
        // instance.
        if (session.ActiveSession is { DangChay: true } && session.Analyzer != null && !ReferenceEquals(session.Analyzer, _run)) Show(session.Analyzer);
        for (int i = 0; _run != null && i < _run.Rows.Count; i++)
        {
            var b = _run.Rows[i];
            // Cells are found by grid row; Show added four per row in column order, so index 0–3
            // are number, name, time and status.
            var cells = _buoc.Children.OfType<TextBlock>().Where(t => Grid.GetRow(t) == i).ToArray();
            // The current step shows an arrow instead of its 1-based number.
            cells[0].Text = b.LaHienTai ? "▶" : (b.Index + 1).ToString();
            cells[1].FontWeight = b.LaHienTai ? FontWeight.SemiBold : FontWeight.Normal;
            // Only timed steps show held time, e.g. 4 of 10 seconds gives "4 / 10 s".
            cells[2].Text = b.GiuGiay > 0 ? b.TichGiay.ToString("0") + " / " + b.GiuGiay.ToString("0") + " s" : "";
            cells[3].Text = b.TrangThai;
        }
        // Loads the active session's chart source on every update.
        _chart.LoadSource(session.ActiveSession?.Chart!);
    }

    void Show(TestRun run)
    {
        _run = run;
        _buoc.Children.Clear();
        _buoc.RowDefinitions.Clear();
        foreach (var b in run.Rows)
        {
            _buoc.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // The time cell starts empty and is filled by Handle; details appear in brackets only
            // when present.
            string[] text = [(b.Index + 1).ToString(), b.Ten + (b.ChiTiet.Length > 0 ? " (" + b.ChiTiet + ")" : ""), "", b.TrangThai];
            for (int c = 0; c < 4; c++)
            {
                var t = new TextBlock { Text = text[c], TextWrapping = c == 1 ? TextWrapping.Wrap : TextWrapping.NoWrap };
                // Rows are placed by the step's Index, which TestRun sets to its position in the
                // list.
                Grid.SetRow(t, b.Index); Grid.SetColumn(t, c);
                _buoc.Children.Add(t);
            }
        }
    }
}
