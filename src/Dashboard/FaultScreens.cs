/*
 * Shows fault codes as a clickable table and opens one code's detail on a separate screen. On each
 * session update, AboutScreen syncs its source filter, then asks PageCacheHelper for a table. It
 * rebuilds the grid only when a text key built from that table changes. Clicking a row navigates
 * the main window to the error screen and hands the row to ErrorScreen.Show, which lays out the
 * row's fields and, when present, its freeze frame.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using App.Caching;
using J1939Frames;
using Mirovia.Preview;

namespace Dashboard;

/// <summary>Fault-codes tab: the summary, a source filter and one row per code; a row opens its detail.</summary>
internal sealed class AboutScreen : UserControl, IResultSink
{
    readonly TextBlock _tom = new TextBlock { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _trong = new TextBlock { Text = PageCacheHelper.ChuBangRong, IsVisible = false };
    /// <summary>
    /// Source filter: -1 stands for all sources, any other item is a source address.
    /// </summary>
    readonly ComboBox _loc = new ComboBox { MinWidth = 200 };
    /// <summary>
    /// Eight columns; column 6, the star column, holds the wrapping fault text.
    /// </summary>
    readonly Grid _bang = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*,Auto"), ColumnSpacing = 12, RowSpacing = 4 };
    /// <summary>
    /// Key of the table last drawn; an empty key forces the next Handle to redraw.
    /// </summary>
    string _khoa = "";

    internal AboutScreen()
    {
        // Clearing the key makes the next Handle redraw even though the table text itself has not
        // changed.
        _loc.SelectionChanged += (_, _) => _khoa = "";
        var loc = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = PageCacheHelper.FilterNote, VerticalAlignment = VerticalAlignment.Center }, _loc } };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 10,
                Children = { new TextBlock { Text = PageCacheHelper.TieuDeTrang, FontSize = 18, FontWeight = FontWeight.SemiBold }, _tom, loc, _trong, _bang },
            },
        };
    }

    /// <summary>
    /// Latest table from Handle, set on every call, even when the grid is not redrawn.
    /// </summary>
    internal FaultTable? Bang { get; private set; }

    public void Handle(SessionController session)
    {
        var m = session.CurrentSample;
        // Filter items are -1 first, then each summary's source address, e.g. summaries at 0 and 3
        // give [-1, 0, 3].
        var nguon = new[] { -1 }.Concat((m?.Hop ?? new List<EcuSummary>()).Select(h => h.SourceAddress)).ToArray();
        // Items are replaced only when the address list differs, so the choice is not reset on
        // every update.
        if (!_loc.Items.OfType<int>().SequenceEqual(nguon))
        {
            // The previous choice is kept if its address is still listed, otherwise the filter
            // falls back to all sources.
            var chon = _loc.SelectedItem as int? ?? -1;
            _loc.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<int>((sa, _) =>
                new TextBlock { Text = sa < 0 ? PageCacheHelper.SourceFilterLabels()[0] : SourceAddresses.Label(sa) + " " + ModuleNames.Ten(sa) });
            _loc.ItemsSource = nguon;
            _loc.SelectedItem = nguon.Contains(chon) ? chon : -1;
        }
        var bang = PageCacheHelper.BuildFaultTable(m, _loc.SelectedItem as int? ?? -1);
        Bang = bang;
        _tom.Text = bang.Tom;
        // The key covers the summary and each row's code, text and count label; if it is
        // unchanged, the grid and its handlers stay as they are.
        string khoa = bang.Tom + string.Join("|", bang.Dong.Select(d => d.Loi.Khoa + d.NoiDung + d.Loi.NhanSoLan));
        if (khoa == _khoa) return;
        _khoa = khoa;
        _trong.IsVisible = bang.Dong.Count == 0;
        _bang.Children.Clear();
        _bang.RowDefinitions.Clear();
        // With no rows, only the empty note shows, and no header is added.
        if (bang.Dong.Count == 0) return;
        // The header row passes no fault row, so it gets no hand cursor and no click.
        AddRow(PageCacheHelper.FaultTableHeaders(), FontWeight.SemiBold, null);
        foreach (var dong in bang.Dong)
        {
            PageCacheHelper.RoleAndModule(dong, out string vaiTro, out string maSa);
            string[] so = PageCacheHelper.NumberCells(dong);
            // Eight cells in grid column order: status, role, module, three number cells, fault
            // text, then the last field.
            AddRow([PageCacheHelper.StatusText(dong), vaiTro, maSa, so[0], so[1], so[2], dong.NoiDung, dong.Hang], FontWeight.Normal, dong);
        }
    }

    void AddRow(string[] cells, FontWeight weight, FaultRow? dong)
    {
        // The new row's index is the count before adding, so rows stack in call order.
        int r = _bang.RowDefinitions.Count;
        _bang.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Cells past the eighth are dropped to match the grid's column definitions.
        for (int c = 0; c < cells.Length && c < 8; c++)
        {
            // The transparent background lets presses land across the whole block, not just on the
            // glyphs.
            var t = new TextBlock { Text = cells[c], FontWeight = weight, TextWrapping = c == 6 ? TextWrapping.Wrap : TextWrapping.NoWrap, Background = Brushes.Transparent };
            if (dong != null)
            {
                t.Cursor = new Cursor(StandardCursorType.Hand);
                t.PointerPressed += (_, _) => Open(dong);
            }
            Grid.SetRow(t, r); Grid.SetColumn(t, c);
            _bang.Children.Add(t);
        }
    }

    /// <summary>Shows the detail of one row on the error screen.</summary>
    internal void Open(FaultRow dong)
    {
        // Does nothing when the control is not hosted in the main window.
        if (TopLevel.GetTopLevel(this) is not MainWindow w) return;
        // Navigates first, so the window's shown screen is the error screen; if it is not, the
        // cast yields null and no detail is shown.
        w.NavigateTo(global::Resources.StringTable.TagErrorScreen());
        (w.ManHien as ErrorScreen)?.Show(dong);
    }
}

/// <summary>The detail of one fault code: its fields, its freeze frame when DM4 gave one, and the data note.</summary>
internal sealed class ErrorScreen : UserControl
{
    readonly Grid _truong = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12, RowSpacing = 4 };
    readonly TextBlock _ffTieuDe = new TextBlock { Text = PageCacheHelper.TieuDeFreeze, FontWeight = FontWeight.SemiBold };
    readonly Grid _ff = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
    readonly TextBlock _ghiChu = new TextBlock { TextWrapping = TextWrapping.Wrap };

    internal ErrorScreen(MainWindow w)
    {
        var back = new Button { Content = Formatter.Localize("Quay lại", "Back") };
        back.Click += (_, _) => w.ReturnFromErrorScreen();
        Content = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(16), Spacing = 12, Children = { back, _truong, _ffTieuDe, _ff, _ghiChu } } };
    }

    internal void Show(FaultRow dong)
    {
        // Every call rebuilds the field grid from the row's detail, so nothing is left over from
        // an earlier code.
        var ct = PageCacheHelper.BuildDetail(dong);
        _truong.Children.Clear();
        _truong.RowDefinitions.Clear();
        (string, string)[] truong =
        [
            (Formatter.Localize("Mã", "Code"), ct.DongMa), (Formatter.Localize("Ý nghĩa FMI", "FMI meaning"), ct.NghiaFmi),
            (Formatter.Localize("Mô tả", "Description"), ct.MoTa), (Formatter.Localize("Đèn", "Lamp"), ct.Nhan),
            (Formatter.Localize("Hộp", "Module"), ct.DongHop), (Formatter.Localize("Mức", "Level"), ct.Muc.ToString()),
        ];
        // Each pair takes the next free row, with the label in column 0 and the value in column 1.
        foreach (var (nhan, giaTri) in truong) Add(_truong, _truong.RowDefinitions.Count, nhan, giaTri);
        _ff.Children.Clear();
        _ff.RowDefinitions.Clear();
        // The freeze-frame title and grid show only when the row has a freeze frame.
        _ffTieuDe.IsVisible = _ff.IsVisible = dong.Ff != null;
        if (dong.Ff != null)
        {
            string[] tieuDe = PageCacheHelper.FreezeFrameHeaders(), dongFf = PageCacheHelper.FreezeFrameValues(dong.Ff);
            _ff.ColumnDefinitions = new ColumnDefinitions(string.Join(",", tieuDe.Select(_ => "Auto")));
            // Each header goes in row 0 and its value in row 1 of the same column.
            for (int c = 0; c < tieuDe.Length; c++) Add(_ff, 0, tieuDe[c], dongFf[c], c);
            _ff.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // The occurrence label lands in row 2, column 0, and Add grows the grid to four rows
            // for its empty value cell.
            Add(_ff, 2, PageCacheHelper.OccurrenceText(dong.Ff), "", 0);
        }
        _ghiChu.Text = PageCacheHelper.FreezeFrameNote(dong);
    }

    /// <summary>A label and its value: side by side in a row, or one above the other in a column.</summary>
    static void Add(Grid g, int hang, string nhan, string giaTri, int? cot = null)
    {
        while (g.RowDefinitions.Count < hang + (cot == null ? 1 : 2)) g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Add first grows the grid to the rows needed: one row for a side-by-side pair, two for a
        // stacked pair.
        var a = new TextBlock { Text = nhan, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var b = new TextBlock { Text = giaTri, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(a, hang); Grid.SetColumn(a, cot ?? 0);
        // With a column, the value goes below the label, e.g. hang 0, cot 2 puts the label at
        // (0,2) and the value at (1,2).
        Grid.SetRow(b, cot == null ? hang : hang + 1); Grid.SetColumn(b, cot ?? 1);
        g.Children.Add(a); g.Children.Add(b);
    }
}
