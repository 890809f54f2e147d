using System.Globalization;

namespace App.Caching;

/// <summary>Writes one crash report file beside the error log for each reported error.</summary>
internal static class ReportWriter
{
    /// <summary>Site, detail, flash writing, critical regeneration, report id.</summary>
    static Action<string, string, bool, bool, string?>? _dialog;

    internal static void SetDialogHandler(Action<string, string, bool, bool, string?> handler) => _dialog = handler;

    /// <summary>Saves the report and returns its id, or null when it could not be written.</summary>
    internal static string? Write(string site, Exception? error, string note, bool showDialog)
    {
        string id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..6];
        string detail = error?.ToString() ?? "";
        try
        {
            string folder = Path.GetDirectoryName(ErrorReporter.DuongFile)!;
            File.WriteAllText(Path.Combine(folder, "crash-" + id + ".txt"),
                site + Environment.NewLine + PhienBanApp.So + Environment.NewLine + note + Environment.NewLine + detail + Environment.NewLine);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        if (showDialog) _dialog?.Invoke(site, error?.Message ?? "", RuntimeFlags.FlashDangGhi, RuntimeFlags.RegenerationCritical, id);
        return id;
    }
}
