using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;

namespace Dashboard;

/// <summary>A screen for a tag that has none: the tag and a way back.</summary>
internal sealed class UnknownScreen : UserControl
{
    internal UnknownScreen(string tag)
    {
        var back = new Button { Content = Formatter.Localize("Quay lại", "Back") };
        back.Click += (_, _) => (TopLevel.GetTopLevel(this) as MainWindow)?.RestorePreviousScreen();
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left,
            Children = { new TextBlock { Text = tag, FontSize = 16 }, back },
        };
    }
}
