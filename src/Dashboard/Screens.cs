using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;

namespace Dashboard;

/// <summary>Start tab: the session status.</summary>
internal sealed class RefreshableScreen : UserControl
{
    readonly MainWindow _w;
    readonly TextBlock _status = new TextBlock { Margin = new Thickness(16), FontSize = 16 };

    internal RefreshableScreen(MainWindow w)
    {
        _w = w;
        Content = _status;
    }

    internal void Refresh() => _status.Text = PageCacheHelper.A(_w.Phien.ActiveSession, _w.Phien.Result);
}

internal sealed class HomeScreen : UserControl { }

internal sealed class TestStepView : UserControl { }

internal sealed class AboutScreen : UserControl { }

internal sealed class ErrorScreen(MainWindow w) : UserControl
{
    readonly MainWindow _w = w;
}

internal sealed class UpdateScreen(MainWindow w) : UserControl
{
    readonly MainWindow _w = w;
}

internal sealed class LogScreen(MainWindow w) : UserControl
{
    readonly MainWindow _w = w;
}

internal sealed class ReplayScreen(MainWindow w) : UserControl
{
    readonly MainWindow _w = w;
}

/// <summary>A screen for a tag that has none: the tag and a way back.</summary>
internal sealed class UnknownScreen : UserControl
{
    internal UnknownScreen(string tag)
    {
        var back = new Button { Content = Formatter.A("Quay lại", "Back") };
        back.Click += (_, _) => (TopLevel.GetTopLevel(this) as MainWindow)?.RestorePreviousScreen();
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left,
            Children = { new TextBlock { Text = tag, FontSize = 16 }, back },
        };
    }
}
