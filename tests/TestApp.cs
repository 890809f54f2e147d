using Avalonia;
using Avalonia.Headless;
using Mirovia.Preview;

[assembly: AvaloniaTestApplication(typeof(Mirovia.Tests.TestApp))]
// One application for all tests: with per-test isolation, a run now and then left every later test
// without system fonts (KeyNotFoundException for fonts:SystemFonts when a window is made).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Settings and the error reporter are static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mirovia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DiagApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
