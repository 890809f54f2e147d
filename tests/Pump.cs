using Avalonia.Threading;

namespace Mirovia.Tests;

internal static class Pump
{
    /// <summary>Runs the UI thread's jobs and timers until the condition holds; false on timeout.</summary>
    internal static bool Until(Func<bool> done, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            // The main loop runs the timers too, which RunJobs alone does not.
            using var slice = new CancellationTokenSource(10);
            Dispatcher.UIThread.MainLoop(slice.Token);
        }
        return true;
    }

    internal static string SampleFolder => Mirovia.Preview.MainWindow.FindDataDirectory();

    internal static string NewFolder()
    {
        string d = Path.Combine(Path.GetTempPath(), "mirovia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
