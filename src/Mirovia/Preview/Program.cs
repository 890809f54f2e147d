using Avalonia;
using App.Caching;

namespace Mirovia.Preview;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Settings.SettingsStore.Load(args);
        // The hooks reach Avalonia's dispatcher, which exists once the platform is set up.
        return BuildAvaloniaApp().AfterSetup(_ => ErrorReporter.HookUnhandledExceptions()).StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DiagApplication>().UsePlatformDetect().LogToTrace();
}
