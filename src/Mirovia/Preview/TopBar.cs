using Avalonia.Controls;
using Avalonia.Layout;

namespace Mirovia.Preview;

/// <summary>The top bar: its children in a row, wrapping when the window is narrow.</summary>
public class ThanhTren : WrapPanel
{
    public ThanhTren()
    {
        ItemSpacing = 14;
        LineSpacing = 4;
        Margin = new Avalonia.Thickness(12, 6);
    }
}

/// <summary>The tab row: its buttons in a row.</summary>
public class HangTabPanel : StackPanel
{
    public HangTabPanel()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Center;
    }
}
