using Avalonia;
using Avalonia.Headless;
using Mirovia.Preview;

[assembly: AvaloniaTestApplication(typeof(Mirovia.Tests.TestApp))]
// Settings and the error reporter are static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mirovia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DiagApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
