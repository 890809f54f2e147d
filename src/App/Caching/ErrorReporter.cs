/*
 * Installs handlers for unhandled exceptions on the Avalonia UI dispatcher, for unobserved tasks
 * and for the app domain, and sends each one through Report. Report counts the error, hands it to
 * ReportWriter, appends it to a log file that rotates by size and, when asked, posts one dialog on
 * the UI thread. State shared under _gate keeps repeats down in two ways: _dangHien allows only
 * one dialog at a time, and _cuoi/_cuoiLuc hide a repeat of the same text for 30 seconds.
 * WriteLog's per-text tallies turn bursts of one error into periodic summary lines.
 */
#pragma warning disable 1591

namespace App.Caching {
    using System;
    using System.Threading.Tasks;

    using Alerts;
    using Dashboard;
    using J1939Frames;
    using T = global::Resources.StringTable;

    internal static class ErrorReporter {
        internal const string FILE = "loi-giao-dien.txt";
        /// <summary>
        /// Repeats of a tracked text are only counted; a summary line is written once 10 seconds
        /// have passed since that text's last line.
        /// </summary>
        internal const int GIAY_GOP = 10;          // summary interval per distinct error (s)
        /// <summary>
        /// After 16 distinct texts are tracked, every further new text shares the single _khac
        /// tally.
        /// </summary>
        internal const int MaxTrackedKeys = 16;    // distinct errors tracked individually
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes; at or above this size the file is moved to the
        /// rotated name, replacing any earlier rotated file.
        /// </summary>
        internal const long TRAN_FILE = 2 * 1024 * 1024;   // log file cap before rotation

        /// <summary>
        /// Goes up once for each line WriteLog builds, even when the file append then fails.
        /// </summary>
        internal static int SoDongGhi;
        /// <summary>
        /// Goes up for every Report call, including calls whose log line or dialog is suppressed.
        /// </summary>
        internal static int ReportCount;
        static readonly object _gate = new object();
        /// <summary>
        /// Repeats counts occurrences since the last written line; SummaryTime is that line's UTC
        /// time.
        /// </summary>
        sealed class ReportTally { public int Repeats; public DateTime SummaryTime; }
        /// <summary>
        /// Keyed by the full exception text; entries are never removed, so the count stops at
        /// MaxTrackedKeys.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, ReportTally> _dem
            = new System.Collections.Generic.Dictionary<string, ReportTally>();
        /// <summary>
        /// MinValue makes the first overflow error write a line at once.
        /// </summary>
        static readonly ReportTally _khac = new ReportTally { SummaryTime = DateTime.MinValue };
        static bool _dangHien;
        static string? _cuoi;
        static DateTime _cuoiLuc;

        [System.Runtime.InteropServices.DllImport(
            "user32.dll", EntryPoint = "MessageBoxW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int DaBaoLoi(
            nint hWnd, string text, string caption, uint type);

        public static void HookUnhandledExceptions() {
            // The dialog handler that ReportWriter calls; it is skipped while another dialog is
            // up.
            ReportWriter.SetDialogHandler((site, detail, writing, regen, id) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(async () => {
                    if (_dangHien) return;
                    _dangHien = true;
                    // The header gives regen priority over writing: with regen true, GetString5397
                    // is used whatever writing is.
                    string cuoi = regen ? T.GetString5397() : writing ? T.GetString5396() : T.CrashDialogHeader();
                    try {
                        try {
                            await ConfirmDialog.ShowAsync(ActiveWindow(), AppInfo.Name, cuoi + T.DetailSeparator() + detail, id);
                        }
                        catch { }
                    }
                    finally { _dangHien = false; }
                }));
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) => {
                // Marking the exception handled keeps the dispatcher running after the error is
                // reported with a dialog.
                e.Handled = true;
                Report(T.UiThreadSite(), e.Exception, true);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => {
                // SetObserved stops the exception from being escalated by the task scheduler.
                e.SetObserved();
                Report(T.TaskSite(), e.Exception, true);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) => {
                var cuoi = e.ExceptionObject as Exception;
                // false means no Avalonia dialog is posted; on Windows a native message box is
                // shown instead.
                Report(T.DomainSite(), cuoi, false);
                try {
                    if (OperatingSystem.IsWindows()) {
                        // 0x40000 | 0x10 are MB_TOPMOST and MB_ICONERROR.
                        DaBaoLoi(
                            0, Xem(cuoi) + T.DetailSeparator() + Formatter.Format(T.ExitNoticeFormat(), T.ExitNoticeArg()), AppInfo.Name, 0x40000u | 0x10u);
                    }
                } catch { }
            };
        }

        /// View-code wrapper that routes a throw through the global handler.
        public static void RunGuarded(Action c, string d) {
            try { c(); }
            catch (Exception e) { Report(d, e, true); }
        }

        /// Record an error and, when <c>e</c> is set, show it.
        private static void Report(
            string c, Exception? d, bool e) {
            // The whole body is wrapped so reporting never throws into the caller; the catch
            // clears _dangHien so a failure cannot block later dialogs.
            try {
                System.Threading.Interlocked.Increment(ref ReportCount);
                // The last argument is true when this call will show no dialog; the returned id is
                // passed on to the dialog.
                string? reportId = ReportWriter.Write(c, d, T.GetString9(), !e);
                string ct = d != null ? d.ToString() : T.NoExceptionText();
                WriteLog(c, ct);
                if (!e) return;

                lock (_gate) {
                if (_dangHien) return;
                // Dedup: same error as recently shown → keep the log, stay silent.
                if (ct == _cuoi && (DateTime.UtcNow - _cuoiLuc).TotalSeconds < 30) return;
                _cuoi = ct;
                _cuoiLuc = DateTime.UtcNow;
                var chu = Xem(d);

                // The flag is set inside the lock before posting, so a concurrent Report sees it
                // and does not queue a second dialog.
                _dangHien = true;
                Avalonia.Threading.Dispatcher.UIThread.Post(async () => {
                    try {
                        try {
                            await ConfirmDialog.ShowAsync(ActiveWindow(), AppInfo.Name, chu, reportId);
                        }
                        catch { }
                    }
                    finally { _dangHien = false; }
                });
                }
            } catch { _dangHien = false; }
        }

        /// <summary>
        /// Builds the dialog text: regeneration prefix plus message, else flash prefix plus
        /// message, else the full exception text.
        /// </summary>
        private static string Xem(System.Exception? c) {
            var d = c != null ? c.Message : T.GetString9();
            if (RuntimeFlags.RegenerationCritical)
                return T.RegenerationPrefix() + d;
            if (RuntimeFlags.FlashDangGhi)
                return Formatter.Format(T.FlashFormat(), T.FlashArg()) + d;
            return c != null ? c.ToString() : T.NoExceptionText();
        }

        /// <summary>
        /// Returns the main window only when it is visible; otherwise null, and the dialog is shown
        /// without an owner.
        /// </summary>
        private static Avalonia.Controls.Window? ActiveWindow() {
            try {
                return Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                    && d.MainWindow is { IsVisible: true } w ? w : null;
            } catch { return null; }
        }

        /// <summary>
        /// Example for one text: the first call writes the full entry and starts a tally; calls at
        /// 3 s and 6 s raise Repeats to 2 and return; a call at 12 s makes it 3, writes a summary
        /// with 3 and resets the tally.
        /// </summary>
        private static void WriteLog(string c, string e) {
            string dong, panel;
            lock (_gate) {
            // UTC is used for interval arithmetic and local time only for the printed timestamp.
            DateTime nau = DateTime.UtcNow;
            var gio = DateTime.Now.ToString(T.TimestampFormat());
            var tho = (RuntimeFlags.FlashDangGhi ? T.FlashTag() : T.GetString9()) + (RuntimeFlags.RegenerationCritical ? T.RegenerationTag() : T.GetString9());
            if (_dem.TryGetValue(e, out var m)) {
                m.Repeats++;
                // Returning here skips both the file line and the overlay.
                if ((nau - m.SummaryTime).TotalSeconds < GIAY_GOP) return;
                var dai = FirstLine(e);
                panel = T.PanelPrefix() + c + T.PanelRepeatText() + m.Repeats + T.PanelRepeatWindow() + GIAY_GOP + T.GetString189() + tho + T.GetString250() + dai;
                dong = gio + T.LineSeparator() + c + T.LineRepeatText() + m.Repeats + tho + T.GetString250() + dai + Environment.NewLine;
                m.Repeats = 0; m.SummaryTime = nau;
            } else if (_dem.Count >= MaxTrackedKeys) {
                _khac.Repeats++;
                if ((nau - _khac.SummaryTime).TotalSeconds
                        < GIAY_GOP) return;
                var dai = FirstLine(e);
                panel = T.PanelPrefix() + c + T.PanelOverflowText() + _khac.Repeats + T.PanelOverflowLimit() + MaxTrackedKeys
                    + T.PanelOverflowSuffix() + tho + T.OverflowSeparator() + dai;
                dong = gio + T.LineSeparator() + c + T.LineOverflowText() + _khac.Repeats
                    + T.LineOverflowSuffix() + tho + T.OverflowSeparator() + dai + Environment.NewLine;
                _khac.Repeats = 0; _khac.SummaryTime = nau;
            } else {
                // First occurrence: the log gets the full text with the app version, and the
                // overlay panel gets at most 400 characters.
                _dem[e] = new ReportTally { SummaryTime = nau };   // count until close
                dong = gio + T.LineSeparator() + c + T.LineVersionText() + PhienBanApp.So
                    + tho + Environment.NewLine + e
                    + Environment.NewLine + Environment.NewLine;
                panel = T.PanelPrefix() + c + tho + T.GetString250()
                    + (e.Length > 400 ? e[..400] : e);
            }
            SoDongGhi++;
            try {
                var duong = DuongFile;
                var thongTin = new System.IO.FileInfo(duong);
                if (thongTin.Exists && thongTin.Length >= TRAN_FILE)
                    System.IO.File.Move(
                        duong, duong + T.RotatedSuffix(), true);
                System.IO.File.AppendAllText(duong, dong);
            }
            catch { }
            }
            // After the lock: the overlay observes the matching committed record.
            try { LogHub.OverlaySink.Invoke(panel); } catch { }
        }

        /// <summary>
        /// Placed in the application's base directory.
        /// </summary>
        internal static string DuongFile =>
            System.IO.Path.Combine(AppContext.BaseDirectory, T.LogFileName());

        /// First line only, and bounded.
        private static string FirstLine(string c) {
            // Cuts at the first CR or LF, then caps the result at 200 characters.
            var end = c.IndexOfAny(['\r', '\n']);
            var d = end < 0 ? c : c[..end];
            return d.Length > 200 ? d[..200] : d;
        }

    }
}
