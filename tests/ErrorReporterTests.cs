/*
 * Drives ErrorReporter through RunGuarded: a failure reaches the log and a crash report, one
 * dialog opens, repeats and overflow are summarised per interval, and the log rotates at its cap.
 * Tallies are static, so the constructor clears them by reflection and Dispose closes every opened
 * window.
 */
using System.Collections;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using App.Caching;
using Resources;
using Xunit;

namespace Mirovia.Tests;

public class ErrorReporterTests : IDisposable
{
    readonly List<Window> _opened = new();
    readonly IDisposable _sub;

    /// <summary>The reporter's counts are static: each test starts with none tracked.</summary>
    public ErrorReporterTests()
    {
        ((IDictionary)typeof(ErrorReporter).GetField("_dem", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        // Records every window opened, so tests can count crash dialogs.
        _sub = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _opened.Add(w));
    }

    /// <summary>Closes the crash dialogs, so the next test may show one again.</summary>
    public void Dispose()
    {
        // Jobs run before and after closing so queued dialogs appear first and finish closing
        // before the next test.
        Dispatcher.UIThread.RunJobs();
        foreach (var w in _opened) w.Close();
        Dispatcher.UIThread.RunJobs();
        _sub.Dispose();
    }

    static string Log() => File.Exists(ErrorReporter.DuongFile) ? File.ReadAllText(ErrorReporter.DuongFile) : "";

    static void Throw(string message) => ErrorReporter.RunGuarded(() => throw new InvalidOperationException(message), "test-site");

    /// <summary>Moves every summary interval into the past, as if GIAY_GOP seconds went by.</summary>
    static void AgeSummaries()
    {
        // Sets SummaryTime on every per-key tally and the _khac tally to DateTime.MinValue, so the
        // next failure finds its interval over.
        var flags = BindingFlags.NonPublic | BindingFlags.Static;
        var tallies = ((IDictionary)typeof(ErrorReporter).GetField("_dem", flags)!.GetValue(null)!).Values.Cast<object>()
            .Append(typeof(ErrorReporter).GetField("_khac", flags)!.GetValue(null)!);
        foreach (var tally in tallies)
            tally.GetType().GetField("SummaryTime")!.SetValue(tally, DateTime.MinValue);
    }

    [AvaloniaFact]
    public void RunGuarded_LogsTheError_WritesAReport_AndShowsOneDialog()
    {
        ErrorReporter.HookUnhandledExceptions();
        var folder = Path.GetDirectoryName(ErrorReporter.DuongFile)!;
        // Counts existing reports so only the two new ones are checked.
        int reports = Directory.GetFiles(folder, "crash-*.txt").Length;
        string message = "guarded-" + Guid.NewGuid();

        Throw(message);
        Throw(message + "-second");
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(message, Log());
        Assert.Equal(reports + 2, Directory.GetFiles(folder, "crash-*.txt").Length);
        // Two failures write two reports but open one dialog, showing the first message.
        var dialog = Assert.Single(_opened);
        Assert.Contains(message, ((SelectableTextBlock)((ScrollViewer)((StackPanel)dialog.Content!).Children[0]).Content!).Text);
    }

    [AvaloniaFact]
    public void Repeats_AreCountedThenSummarisedOnceAnInterval()
    {
        string message = "repeat-" + Guid.NewGuid();
        Throw(message);
        int length = Log().Length;
        // Inside the interval identical failures are only counted; the log stays unchanged.
        Throw(message);
        Throw(message);
        Assert.Equal(length, Log().Length);
        AgeSummaries();
        // After aging, one summary with the repeat text and count 3 names the message and carries
        // no stack frames.
        Throw(message);
        string added = Log()[length..];
        Assert.Contains(StringTable.LineRepeatText() + "3", added);
        Assert.Contains(message, added);
        Assert.DoesNotContain("   at ", added);
    }

    [AvaloniaFact]
    public void DistinctErrorsPastTheLimit_AreSummarisedTogether()
    {
        // One more distinct message than MaxTrackedKeys.
        for (int i = 0; i <= ErrorReporter.MaxTrackedKeys; i++) Throw("distinct-" + i + "-" + Guid.NewGuid());
        AgeSummaries();
        int length = Log().Length;
        Throw("overflow-a-" + Guid.NewGuid());
        Throw("overflow-b-" + Guid.NewGuid());
        string added = Log()[length..];
        Assert.Contains(StringTable.LineOverflowText(), added);
        // Two untracked failures give exactly one overflow summary.
        Assert.Single(added.Split(StringTable.LineOverflowText()).Skip(1));
    }

    [AvaloniaFact]
    public void LogAtItsCap_IsRotatedBeforeTheNextLine()
    {
        string rotated = ErrorReporter.DuongFile + StringTable.RotatedSuffix();
        // A log of exactly TRAN_FILE bytes moves whole to the rotated name before the new line is
        // written.
        File.WriteAllText(ErrorReporter.DuongFile, new string('x', (int)ErrorReporter.TRAN_FILE));
        string message = "rotate-" + Guid.NewGuid();
        Throw(message);
        Assert.Equal(ErrorReporter.TRAN_FILE, new FileInfo(rotated).Length);
        Assert.Contains(message, Log());
        Assert.True(new FileInfo(ErrorReporter.DuongFile).Length < ErrorReporter.TRAN_FILE);
    }
}
