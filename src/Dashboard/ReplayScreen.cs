/*
 * Replay controls: a session browser dialog that opens the chosen folder for replay, an exit that
 * ends the current replay, and a back button. The exit button is enabled only while a replay is
 * being viewed; this is set at construction and on each session update.
 */
using Avalonia;
using Avalonia.Controls;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;

namespace Dashboard;

/// <summary>Replay: choose a session in the browser and replay it, exit a replay, or go back.</summary>
internal sealed class ReplayScreen : UserControl, IResultSink
{
    readonly MainWindow _w;
    readonly Button _exit;

    internal ReplayScreen(MainWindow w)
    {
        _w = w;
        var choose = new Button { Content = Formatter.Localize("Chọn phiên…", "Choose a session…") };
        choose.Click += async (_, _) =>
        {
            // The dialog gives null when closed without a choice; replay starts only when the
            // chosen folder can be replayed.
            var chosen = await new SessionBrowserWindow(_w).ShowDialog<ReplayFolder?>(_w);
            if (chosen?.CanReplay == true) _w.OpenReplay(chosen.Folder, MainWindow.ReadNumericSetting());
        };
        _exit = new Button { Content = Formatter.Localize("Thoát phát lại", "Exit the replay") };
        _exit.Click += (_, _) => _w.ExitReplay();
        var back = new Button { Content = Formatter.Localize("Quay lại", "Back") };
        back.Click += (_, _) => _w.RestorePreviousScreen();
        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { choose, _exit, back } };
        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children = { new TextBlock { Text = Formatter.Localize("Phát lại một phiên đã ghi", "Replay a recorded session"), FontSize = 18 }, buttons },
        };
        // Sets the exit button's state at once, before any session update arrives.
        Handle(_w.Phien);
    }

    /// <summary>
    /// Exit is enabled only while the session is showing a replay.
    /// </summary>
    public void Handle(SessionController session) => _exit.IsEnabled = session.DangXemReplay;
}
