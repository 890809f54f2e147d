/*
 * Tests the main window's startup, tab bar, theme switch and command-line switches. Open loads
 * settings from the given arguments before the window is built, then shows the window and runs the
 * UI jobs, so tests start from a laid-out window; the other test classes open their windows
 * through it too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using App.Caching;
using Mirovia.Preview;
using Resources;
using Xunit;

namespace Mirovia.Tests;

public class MainWindowTests
{
    internal static MainWindow Open(params string[] args)
    {
        // Settings must be loaded before the constructor, which reads them while building the
        // window.
        Settings.SettingsStore.Load(args);
        var w = new MainWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    static RadioButton[] Tabs(MainWindow w) => w.FindControl<HangTabPanel>("HangTab")!.Children.OfType<RadioButton>().ToArray();

    [AvaloniaFact]
    public void Start_ShowsSixTabsVersionAndChip_AndEachTabShowsItsScreen()
    {
        var w = Open();
        var tabs = Tabs(w);
        Assert.Equal(6, tabs.Count(t => t.IsVisible));
        // The error tab exists but stays hidden at startup, which leaves six visible tabs.
        Assert.False(tabs.Single(t => (string?)t.Tag == StringTable.TagErrorScreen()).IsVisible);
        Assert.Equal(StringTable.VersionPrefix() + PhienBanApp.So, w.FindControl<TextBlock>("NhanBan")!.Text);
        Assert.False(string.IsNullOrEmpty(w.FindControl<TextBlock>("ChipChu")!.Text));
        foreach (var tab in tabs.Where(t => t.IsVisible))
        {
            tab.IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal((string)tab.Tag!, w.TenManHien);
            // The body content control must hold exactly the screen the window reports as shown.
            Assert.Same(w.ManHien, w.FindControl<ContentControl>("Than")!.Content);
        }
        w.Close();
    }

    [AvaloniaFact]
    public void ThemeButton_SwitchesVariant_AndBoundColoursFollow()
    {
        var w = Open();
        // Forces the light variant first so the button's first click has a known target.
        Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
        Dispatcher.UIThread.RunJobs();
        var title = w.FindControl<TextBlock>("NhanSanPham")!;
        var light = ((ISolidColorBrush)title.Foreground!).Color;
        w.FindControl<Button>("ThemeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Dark, w.ActualThemeVariant);
        // The title's foreground comes from a themed resource, so its colour changes with the
        // variant and returns when the button is clicked again.
        Assert.NotEqual(light, ((ISolidColorBrush)title.Foreground!).Color);
        w.FindControl<Button>("ThemeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(light, ((ISolidColorBrush)title.Foreground!).Color);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("-KeyWindowSize:1000x700", true)]
    [InlineData("-KeyWindowSize:1000", false)]
    [InlineData("-KeyWindowSize:wide x700", false)]
    [InlineData("", false)]
    public void WindowSize_SetsSize_OrOpensMaximized(string arg, bool sized)
    {
        var w = Open(arg);
        if (sized)
        {
            Assert.Equal(1000, w.Width);
            Assert.Equal(700, w.Height);
            Assert.Equal(WindowState.Normal, w.WindowState);
        }
        else
            Assert.Equal(WindowState.Maximized, w.WindowState);
        w.Close();
    }

    [AvaloniaFact]
    public void MemoryLog_AppendsTraceAndMemoryAfterFirstFrame_ThenCloses()
    {
        string file = Path.Combine(Path.GetTempPath(), "mirovia-mem-" + Guid.NewGuid() + ".txt");
        // The log is appended to, so text already in the file stays at its start.
        File.WriteAllText(file, "before" + Environment.NewLine);
        var w = Open("-KeyMemoryLog:" + file);
        // The first-frame trace is written only after a render tick, which the headless platform
        // runs only when forced.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        string text = File.ReadAllText(file);
        Assert.StartsWith("before", text);
        Assert.Contains(StringTable.TraceStartup(), text);
        Assert.Contains(StringTable.TraceFirstFrame(), text);
        Assert.Contains(StringTable.MemoryLogWorkingSet(), text);
        Assert.Contains(StringTable.MemoryLogPrivate(), text);
        // With a memory log the window closes itself once it has written the log.
        Assert.False(w.IsVisible);
        File.Delete(file);
    }

    [AvaloniaFact]
    public void OpenLink_OnlyOpensTheLinkAndCloses()
    {
        // The link uses an unregistered scheme; the window only tries to open it, closes, and
        // never starts a session.
        var w = Open("-KeyOpenLink:mirovia-test-none:nothing");
        Dispatcher.UIThread.RunJobs();
        Assert.False(w.IsVisible);
        Assert.Null(w.Phien.ActiveSession);
    }
}
