/*
 * Shows the result of the last session as a heading and a wrapped text block holding the note, the
 * report path and the folder. The constructor fills it once from the main window's session, and
 * each later call to Handle fills it again from whichever session is passed in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;

namespace Dashboard;

/// <summary>The result of the last run: its note, report and folder.</summary>
internal sealed class UpdateScreen : UserControl, IResultSink
{
    readonly TextBlock _title = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
    readonly TextBlock _text = new TextBlock { TextWrapping = TextWrapping.Wrap };

    internal UpdateScreen(MainWindow w)
    {
        Content = new StackPanel { Margin = new Thickness(20), Spacing = 10, Children = { _title, _text } };
        Handle(w.Phien);
    }

    public void Handle(SessionController session)
    {
        var kq = session.Result;
        // When the session has no result, the heading says so and the text is emptied.
        _title.Text = kq == null ? Formatter.Localize("Chưa có kết quả", "No result yet") : Formatter.Localize("Kết quả phiên", "Session result");
        _text.Text = kq == null ? "" : string.Join(Environment.NewLine,
            kq.GhiChuGui, Formatter.Localize("Biên bản: ", "Report: ") + kq.BienBan, Formatter.Localize("Thư mục: ", "Folder: ") + kq.ThuMuc);
    }
}
