using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using T = Resources.StringTable;

namespace Mirovia.Preview;

/// <summary>The Fluent theme, and a light and a dark brush under every key the screens use.</summary>
public sealed class DiagApplication : Application
{
    static (string Key, string Light, string Dark)[] Brushes() =>
    [
        (T.BrushWindowBackground(), "#F4F6F8", "#1B1E22"), (T.BrushAccent(), "#0D5F7A", "#4FB3D9"),
        (T.BrushBorder(), "#C8CED6", "#3A4048"), (T.BrushText(), "#1C2430", "#E6E9ED"),
        (T.BrushSubText(), "#5A6675", "#9AA4B0"), (T.BrushChipBorder(), "#C8CED6", "#3A4048"),
        (T.BrushIdle(), "#9AA4B0", "#6B7480"), (T.BrushYellow(), "#D99A00", "#F0B429"), (T.BrushGreen(), "#2E9E4F", "#4CC26E"),
        // Gauge: face centre, face edge, face top, rim, dim rim, digits, labels, needle, secondary
        // text, arc, green zone, yellow, red zone, active needle, dark face.
        (T.GetString4496(), "#FFFFFF", "#2A2F36"), (T.GetString4497(), "#E6EAEE", "#1E2227"), (T.GetString4498(), "#F7F9FA", "#353B43"),
        (T.GetString4499(), "#B8C0C8", "#4A525C"), (T.GetString4500(), "#D5DAE0", "#3A4149"), (T.GetString4501(), "#1C2430", "#E6E9ED"),
        (T.GetString4502(), "#3A4654", "#C5CCD4"), (T.GetString4503(), "#7A8694", "#8E99A6"), (T.GetString4504(), "#5A6675", "#9AA4B0"),
        (T.GetString4505(), "#0D5F7A", "#4FB3D9"), (T.GetString4507(), "#2E9E4F", "#4CC26E"), (T.GetString4508(), "#D99A00", "#F0B429"),
        (T.GetString4510(), "#D0342C", "#F0605A"), (T.GetString4511(), "#E07B00", "#FF9F30"), (T.GetString4515(), "#D5DAE0", "#15181C"),
        // Charts: background, text, title, power, torque, grid, and the band colours.
        (T.aRl(), "#FFFFFF", "#20252B"), (T.aRP(), "#3A4654", "#C5CCD4"), (T.aRo(), "#1C2430", "#E6E9ED"),
        (T.aRq(), "#0D7FB0", "#4FB3D9"), (T.aRS(), "#D0342C", "#F0605A"), (T.aRn(), "#E1E5EA", "#343A42"),
        (T.aRs(), "#2E9E4F", "#4CC26E"), (T.aRr(), "#8A4FD0", "#B58CF0"), (T.aRT(), "#D99A00", "#F0B429"),
        (T.aRQ(), "#3A4654", "#C5CCD4"), (T.aRO(), "#E1E5EA", "#343A42"),
        ("PanelHoverBrush", "#EAEEF2", "#262B31"), ("PanelBorderBrush", "#C8CED6", "#3A4048"),
    ];

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        var light = new ResourceDictionary();
        var dark = new ResourceDictionary();
        foreach (var (key, l, d) in Brushes())
        {
            light[key] = new SolidColorBrush(Color.Parse(l));
            dark[key] = new SolidColorBrush(Color.Parse(d));
        }
        Resources.ThemeDictionaries[ThemeVariant.Light] = light;
        Resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
        // The theme icons' geometry is not part of this code: the keys hold no geometry.
        Resources[T.IconThemeDark()] = null;
        Resources[T.IconThemeLight()] = null;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
