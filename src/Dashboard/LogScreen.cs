/*
 * Shows the log lines and the overlay message held by LogHub, with the newest line last. The view
 * fills itself at construction and on each session update. It scrolls to the end only when the
 * text has changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;

namespace Dashboard;

/// <summary>The log lines and the error overlay text, newest last.</summary>
internal sealed class LogScreen : UserControl, IResultSink
{
    readonly TextBlock _lines = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = RenderHelpers.ChuSo, FontSize = 12 };
    readonly TextBlock _overlay = new TextBlock { TextWrapping = TextWrapping.Wrap };
    readonly ScrollViewer _scroll;

    internal LogScreen(MainWindow w)
    {
        var back = new Button { Content = Formatter.Localize("Quay lại", "Back") };
        back.Click += (_, _) => w.RestorePreviousScreen();
        // The overlay foreground follows the yellow brush resource, so it tracks resource changes.
        _overlay.Bind(TextBlock.ForegroundProperty, _overlay.GetResourceObservable(global::Resources.StringTable.BrushYellow()));
        _scroll = new ScrollViewer { Content = _lines };
        var top = new StackPanel { Spacing = 8, Children = { back, _overlay } };
        DockPanel.SetDock(top, Dock.Top);
        Content = new DockPanel { Margin = new Thickness(16), Children = { top, _scroll } };
        // Fills once at construction, so the view is not blank before the first update.
        Handle(w.Phien);
    }

    public void Handle(SessionController session)
    {
        string text = string.Join(Environment.NewLine, LogHub.Lines());
        // Skips unchanged text, so the reader's scroll position is not pulled to the end on every
        // update.
        if (_lines.Text == text && _overlay.Text == LogHub.OverlayText) return;
        _lines.Text = text;
        _overlay.Text = LogHub.OverlayText;
        _scroll.ScrollToEnd();
    }
}
