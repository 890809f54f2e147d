/*
 * Start tab with the session status and buttons for live connection, sample-data trial, replay and
 * log. It is not a session result sink; its Refresh reads the main window's session each time it
 * is called. Refresh updates the status, the detail text and whether sample data can be used.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;
using Resources;

namespace Dashboard;

/// <summary>Start tab: the session status, and the ways to start: live, sample data, replay, log.</summary>
internal sealed class RefreshableScreen : UserControl
{
    readonly MainWindow _w;
    readonly TextBlock _status = new TextBlock { FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly TextBlock _detail = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly Button _sample;

    internal RefreshableScreen(MainWindow w)
    {
        _w = w;
        var live = new Button { Content = Formatter.Localize("Kết nối xe", "Connect to the vehicle") };
        live.Click += (_, _) => _w.Phien.Launch();
        _sample = new Button { Content = Formatter.Localize("Chạy thử dữ liệu mẫu", "Trial run of the sample data") };
        // Starts a trial run from the found data directory with the saved numeric setting.
        _sample.Click += (_, _) => _w.StartSessionFromFolder(MainWindow.FindDataDirectory(), MainWindow.ReadNumericSetting());
        var replay = new Button { Content = Formatter.Localize("Phát lại phiên", "Replay a session") };
        replay.Click += (_, _) => _w.NavigateTo(StringTable.TagReplayScreen());
        var log = new Button { Content = Formatter.Localize("Nhật ký", "Log") };
        log.Click += (_, _) => _w.NavigateTo(StringTable.TagLogScreen());
        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        // All four buttons get the same padding and keep this order in the panel.
        foreach (var b in new[] { live, _sample, replay, log }) { b.Padding = new Thickness(14, 8); buttons.Children.Add(b); }
        Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children = { _status, _detail, buttons } };
    }

    internal void Refresh()
    {
        // The status text comes from the active session and its result together.
        _status.Text = PageCacheHelper.SessionStatusText(_w.Phien.ActiveSession, _w.Phien.Result);
        _detail.Text = _w.Phien.TrangThai;
        // The sample button is enabled only when a data directory was found, that is, when the
        // path is non-empty.
        _sample.IsEnabled = MainWindow.FindDataDirectory().Length > 0;
    }
}
