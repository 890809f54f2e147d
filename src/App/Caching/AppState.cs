using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using J1939Frames;

namespace App.Caching;

/// <summary>The start-up trace; the list is also the lock for writing it out.</summary>
internal static class StartupTrace
{
    internal static readonly List<string> Dong = new List<string>();

    internal static void Log(string line)
    {
        lock (Dong) Dong.Add(DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + line);
    }
}

internal static class PhienBanApp
{
    internal static string So => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>Texts of the stop button.</summary>
internal static class UiResources
{
    internal static string NutNgat => Formatter.Localize("Ngắt", "Stop");
    internal static string HoiNgat => Formatter.Localize("Ngắt phiên đang chạy?", "Stop the running session?");
    internal static string DangNgat => Formatter.Localize("Đang ngắt…", "Stopping…");
    internal static string DaNgat => Formatter.Localize("Đã ngắt phiên", "Session stopped");
}

/// <summary>Flags set by features outside this code (flashing, regeneration, held names).</summary>
internal static class RuntimeFlags
{
    internal static bool FlashDangMo, FlashDangGhi, RegenerationSession, RegenerationCritical;
    internal static string[] TenDangGiu = Array.Empty<string>();

    internal static bool IsReady() => TenDangGiu.Length == 0;
}

internal static class RunChecks
{
    internal static bool IsRunning(CaptureSession? s) => s is { DangChay: true };

    /// <summary>A running trial or live run can be stopped; a replay is exited instead.</summary>
    internal static bool CanStop(CaptureSession? s) => IsRunning(s) && s!.Replay == null;
}

internal static class DriveModeSettings
{
    /// <summary>Road-test mode, and whether it was forced rather than applied.</summary>
    internal static bool TestDuong, EpCheDo;

    internal static void Apply(bool testDuong)
    {
        TestDuong = testDuong;
        EpCheDo = false;
    }
}

internal static class LinkOpener
{
    /// <summary>Opens the link with the system's opener, then closes the window.</summary>
    internal static void Open(Window window, string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { LogHub.Log(url + ": " + e.Message); }
        // Posted, so a window that is still opening is closed once it has opened.
        Avalonia.Threading.Dispatcher.UIThread.Post(window.Close, Avalonia.Threading.DispatcherPriority.Background);
    }
}

internal static class CarInfoParser
{
    /// <summary>The vehicle title's first part, and the rest.</summary>
    internal static void Split(Measurement? m, out string tenXe, out string chiTiet)
    {
        string sep = Resources.StringTable.GetString152();
        string[] phan = (m != null ? Alerts.VehicleInfoFormatter.VehicleTitle(m) : "").Split(new[] { sep }, StringSplitOptions.None);
        tenXe = phan[0];
        chiTiet = string.Join(sep, phan.Skip(1));
    }
}

internal static class SiConverter
{
    /// <summary>The decoder already gives SI-style units, so the finite value is the SI value.</summary>
    internal static double? ToSi(SignalReading s) => Dashboard.SamplePoint.FiniteValueOf(s);
}
