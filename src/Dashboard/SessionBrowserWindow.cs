/*
 * A modal window lets the user filter and inspect replay session folders and pick one to replay.
 * When the window opens, Preload scans several folders on a background task into _all. Every
 * filter change calls Populate, which rebuilds the list from _all and keeps the previous choice if
 * it still matches. Details then refreshes the buttons and the detail text from the selection.
 * Replay or Return closes the window with the chosen ReplayFolder as the dialog result, and a
 * stored baseline can be compared with the current selection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alerts;
using App.Caching;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using J1939Frames;
using Resources;
using Mirovia.Preview;

namespace Dashboard;

sealed class SessionBrowserWindow : Window {
    readonly TextBox _vehicle=new() {MinWidth=180};
    readonly DatePicker _from=new() {Width=220,MinWidth=0,MonthFormat=StringTable.GetString4924()};
    readonly DatePicker _to=new() {Width=220,MinWidth=0,MonthFormat=StringTable.GetString4924()};
    readonly ListBox _sessions=new();
    readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap},_detail=new(){TextWrapping=TextWrapping.Wrap};
    readonly Button _report=ToolButton(Formatter.Localize(StringTable.GetString4925(),StringTable.GetString4926())),_replay=ToolButton(Formatter.Localize(StringTable.GetString4927(),StringTable.GetString4928())),
        _baseline=ToolButton(Formatter.Localize(StringTable.GetString4929(),StringTable.GetString4930())),_compare=ToolButton(Formatter.Localize(StringTable.GetString4931(),StringTable.GetString4932()));
    /// <summary>
    /// Preload and OpenFolder share this source. The Closed handler cancels and disposes it, and
    /// each task checks the token after its await so a late result never touches a closed window.
    /// </summary>
    readonly CancellationTokenSource _load=new();
    /// <summary>
    /// Every known session lives here, sorted by kind, then newest date, then name. Filtering
    /// builds a separate array for the list and never removes entries from this one.
    /// </summary>
    ReplayFolder[] _all=Array.Empty<ReplayFolder>();
    /// <summary>
    /// The baseline is held by reference, so comparing it with the selection is refused only when
    /// both are the same object.
    /// </summary>
    ReplayFolder? _before;
    /// <summary>
    /// The list uses AlwaysSelected, so this is null only when no session passes the filters.
    /// </summary>
    ReplayFolder? Selected=>_sessions.SelectedItem as ReplayFolder;

    internal SessionBrowserWindow(MainWindow owner) {
        Title=Formatter.Localize(StringTable.GetString4933(),StringTable.GetString4934());ShowInTaskbar=false;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // The window is 40 pixels smaller than the owner but kept within fixed bounds. For
        // example, an owner 1000 wide gives 960, clamped to 880, and an owner 300 wide gives 260,
        // raised to 360.
        Width=Math.Clamp(owner.ClientSize.Width-40,360,880);
        Height=Math.Clamp(owner.ClientSize.Height-40,285,640);
        MinWidth=340;MinHeight=275;
        this.Bind(BackgroundProperty,this.GetResourceObservable(StringTable.GetString4496()));
        void Label(Control c,string n){AutomationProperties.SetName(c,n);}
        Label(_vehicle,_vehicle.Watermark=Formatter.Localize(StringTable.GetString4935(),StringTable.GetString4936()));Label(_from,Formatter.Localize(StringTable.GetString4937(),StringTable.GetString4938()));Label(_to,Formatter.Localize(StringTable.GetString4939(),StringTable.GetString4940()));
        // Each reset raises its control's change event, and those events call Populate, so
        // clearing refilters the list.
        var clear=ToolButton(Formatter.Localize(StringTable.GetString4941(),StringTable.GetString4942()));clear.Click+=(_,_)=>{_vehicle.Text=StringTable.GetString9();_from.SelectedDate=_to.SelectedDate=null;};
        _vehicle.TextChanged+=(_,_)=>Populate();_from.SelectedDateChanged+=(_,_)=>Populate();_to.SelectedDateChanged+=(_,_)=>Populate();
        var filters=new WrapPanel();foreach(Control c in new Control[]{_vehicle,Labeled(Formatter.Localize(StringTable.GetString4943(),StringTable.GetString4944()),_from),Labeled(Formatter.Localize(StringTable.GetString4945(),StringTable.GetString4946()),_to),clear}){c.Margin=new(0,0,8,6);filters.Children.Add(c);}
        // The template returns null for a null item instead of building an empty row.
        _sessions.SelectionMode=SelectionMode.AlwaysSelected;_sessions.ItemTemplate=new FuncDataTemplate<ReplayFolder>((s,_)=>s is null?null:new StackPanel{Spacing=3,Children={
            new TextBlock{Text=Name(s),TextWrapping=TextWrapping.Wrap,FontWeight=FontWeight.SemiBold},
            new TextBlock{Text=Info(s),TextWrapping=TextWrapping.Wrap}}});
        // Return only closes the window when the selection can replay. Close(Selected) hands the
        // session back as the dialog result.
        _sessions.SelectionChanged+=(_,_)=>Details();_sessions.KeyDown+=(_,e)=>{if(e.Key==Key.Return&&Selected?.CanReplay==true){e.Handled=true;Close(Selected);}};Label(_sessions,Title);
        _report.Click+=(_,_)=>Report();_replay.Click+=(_,_)=>{if(Selected?.CanReplay==true)Close(Selected);};
        _baseline.Click+=(_,_)=>{_before=Selected;Details();};_compare.Click+=(_,_)=>CompareWork();
        // Browse stays disabled until Preload finishes, because Preload replaces _all wholesale
        // and would discard a folder added earlier.
        var browse=ToolButton(Formatter.Localize(StringTable.GetString4947(),StringTable.GetString4948()));browse.IsEnabled=false;
        browse.Click+=async(_,_)=>await OpenFolder();
        async Task OpenFolder() {
            // Nothing happens if the picker is cancelled or the chosen folder has no local path.
            var folder=(await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions{Title=Formatter.Localize(StringTable.GetString5288(),StringTable.GetString5289()),AllowMultiple=false})).FirstOrDefault()?.TryGetLocalPath();
            if(folder is null)return;
            var ct=_load.Token;
            // The token is checked again after the background open, because the window may have
            // closed while it ran.
            try{var row=await Task.Run(()=>ReplayFolder.Open(folder,MainWindow.FindDataDirectory(),ct),ct);if(ct.IsCancellationRequested)return;
                if(row is null){_status.Text=Formatter.Localize(StringTable.GetString5290(),StringTable.GetString5291());return;}
                // Any existing row for the same folder, compared case-insensitively, is dropped
                // before the new row is appended, so reopening a folder replaces its entry rather
                // than duplicating it.
                _all=_all.Where(s=>!s.Folder.Equals(row.Folder,StringComparison.OrdinalIgnoreCase)).Append(row).OrderBy(s=>s.Kind).ThenByDescending(s=>s.Date).ThenBy(s=>s.Name).ToArray();
                // Avoid false filtering by vehicle or date; this specific choice stays visible.
                if(!row.Matches(_vehicle.Text,_from.SelectedDate,_to.SelectedDate)){_vehicle.Text=StringTable.GetString9();_from.SelectedDate=_to.SelectedDate=null;}
                // Passing the row makes it the preferred selection, so it is selected even if
                // another row was selected before.
                Populate(row);_sessions.ScrollIntoView(row);
            }catch(OperationCanceledException){}catch(Exception ex){if(!ct.IsCancellationRequested)_status.Text=ex.Message;}
        }
        var cancel=ToolButton(Formatter.Localize(StringTable.GetString4949(),StringTable.GetString4950()));cancel.IsCancel=true;cancel.Click+=(_,_)=>Close();
        var actions=new WrapPanel();foreach(Button b in new[]{_report,_replay,_baseline,_compare,browse,cancel}){b.Margin=new(0,0,6,6);actions.Children.Add(b);}
        var top=new StackPanel{Spacing=4,Children={filters,_status}};
        var bottom=new StackPanel{Spacing=6,Children={new ScrollViewer{Content=_detail,MaxHeight=68},actions}};
        Grid.SetRow(_sessions,1);Grid.SetRow(bottom,2);
        Content=new Grid{Margin=new(16),RowDefinitions=new RowDefinitions(StringTable.GetString4880()),RowSpacing=8,Children={top,_sessions,bottom}};
        // Before any data arrives, this leaves every action button disabled and the detail text
        // empty.
        Details();
        async Task Preload() {
            var ct=_load.Token;
            _vehicle.Focus();_status.Text=Formatter.Localize(StringTable.GetString5423(),StringTable.GetString5424());
            try{var sample=MainWindow.FindDataDirectory();
                // The data directory and three fixed locations are scanned together: the session
                // folder, the app folder and the desktop.
                var rows=await Task.Run(()=>ReplayFolder.ScanFolders(sample,ct,new[]{SessionController.ThuMucPhien,AppContext.BaseDirectory,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}),ct);
                if(ct.IsCancellationRequested)return;_all=rows.ToArray();Populate();
            }catch(OperationCanceledException){}catch(Exception ex){if(!ct.IsCancellationRequested)_status.Text=ex.Message;}
            finally{if(!ct.IsCancellationRequested)browse.IsEnabled=true;}
        }
        Opened+=async(_,_)=>await Preload();
        // Report is async void because it only runs as a click handler. It opens the report file
        // through the shell, and launch errors are shown in a dialog instead of propagating.
        async void Report() {
            var report=Selected?.Report;
            if(report is null||!File.Exists(report)){_status.Text=Formatter.Localize(StringTable.GetString5283(),StringTable.GetString5284());return;}
            try{Process.Start(new ProcessStartInfo(report){UseShellExecute=true});}
            catch(Exception ex){await MessageDialog.ShowAsync(this,Title,ex.Message);}
        }
        // Nothing is shown unless both a selection and a baseline exist.
        async void CompareWork() {
            if(Selected is {} current&&_before is {} before)await MessageDialog.ShowAsync(this,Formatter.Localize(StringTable.GetString5281(),StringTable.GetString5282()),Comparison(before,current));}
        Closed+=(_,_)=>{_load.Cancel();_load.Dispose();};
    }
    static Button ToolButton(string t){var b=new Button{Content=t};b.Classes.Add(StringTable.GetString4552());return b;}
    static Control Labeled(string label,Control c){var p=new StackPanel{Orientation=Orientation.Horizontal,Spacing=4,Children={
        new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center},c}};return p;}
    /// <summary>
    /// The preferred row wins over the current selection. If the choice is not among the shown
    /// rows, IndexOf returns -1 and Math.Max turns that into index 0, so the first row is selected.
    /// </summary>
    void Populate(ReplayFolder? preferred=null) {
        var choice=preferred??Selected;var shown=_all.Where(Match).ToArray();_sessions.ItemsSource=shown;
        if(shown.Length>0)_sessions.SelectedIndex=Math.Max(0,Array.IndexOf(shown,choice));
        // An empty result shows a message instead of the count, and Details runs after every
        // rebuild to keep the buttons in step.
        _status.Text=shown.Length==0?Formatter.Localize(StringTable.GetString4953(),StringTable.GetString4954()):shown.Length+Formatter.Localize(StringTable.GetString4951(),StringTable.GetString4952());Details();
    }
    bool Match(ReplayFolder s)=>s.Matches(_vehicle.Text,_from.SelectedDate,_to.SelectedDate);
    void Details() {
        var selected=Selected;
        // Each button's enabled state mirrors what its handler needs. Compare also needs a
        // baseline that is a different object from the selection.
        _report.IsEnabled=selected?.Report!=null;
        _replay.IsEnabled=selected?.CanReplay??false;
        _baseline.IsEnabled=selected!=null;
        _compare.IsEnabled=selected!=null&&_before!=null&&!ReferenceEquals(selected,_before);
        // An explicit work order status is used first. Otherwise the text depends on whether a
        // report exists.
        string status=selected?.WorkOrderStatus??(selected?.Report!=null?StringTable.GetString4955():StringTable.GetString4692());
        // The source, the reason and the baseline name are appended only when present, so missing
        // parts add nothing.
        _detail.Text=selected==null?StringTable.GetString9():selected.Folder+StringTable.GetString4956()+status
            +(string.IsNullOrWhiteSpace(selected.WorkOrderSource)?StringTable.GetString9():StringTable.GetString152()+selected.WorkOrderSource)
            +(string.IsNullOrWhiteSpace(selected.WorkOrderReason)?StringTable.GetString9():StringTable.GetString152()+selected.WorkOrderReason)
            +(_before==null?StringTable.GetString9():StringTable.GetString146()+Formatter.Localize(StringTable.GetString4957(),StringTable.GetString4958())+Name(_before));
    }
    /// <summary>
    /// The title line is date, VIN or a placeholder, the unit if known, and the session name.
    /// </summary>
    static string Name(ReplayFolder s)=>s.Date.ToString(StringTable.GetString4959(),CultureInfo.CurrentCulture)+StringTable.GetString152()+(s.Vin??Formatter.Localize(StringTable.GetString4960(),StringTable.GetString4961()))+(s.Unit is null?StringTable.GetString9():StringTable.GetString152()+s.Unit)+StringTable.GetString152()+s.Name;

    /// <summary>
    /// The summary joins three parts: how the session was made, the state of its frame data and
    /// whether it has a report. Unknown enum values fall to their own default text.
    /// </summary>
    static string Info(ReplayFolder s)=>(s.Kind switch{
        ReplayFolder.ReplayKind.Recorded=>Formatter.Localize(StringTable.GetString4962(),StringTable.GetString4963()),ReplayFolder.ReplayKind.Sample=>Formatter.Localize(StringTable.GetString4964(),StringTable.GetString4965()),
        ReplayFolder.ReplayKind.Replay=>Formatter.Localize(StringTable.GetString4966(),StringTable.GetString4967()),_=>Formatter.Localize(StringTable.GetString4968(),StringTable.GetString4969())})+StringTable.GetString152()+s.Frames switch{
        ReplayFolder.FrameStatus.Available=>Formatter.Localize(StringTable.GetString4970(),StringTable.GetString4971()),ReplayFolder.FrameStatus.Partial=>Formatter.Localize(StringTable.GetString4972(),StringTable.GetString4973()),
        ReplayFolder.FrameStatus.Empty=>Formatter.Localize(StringTable.GetString4974(),StringTable.GetString4975()),ReplayFolder.FrameStatus.Unreadable=>Formatter.Localize(StringTable.GetString4976(),StringTable.GetString4977()),
        _=>Formatter.Localize(StringTable.GetString4978(),StringTable.GetString4979())}+StringTable.GetString152()+(s.Report is null?Formatter.Localize(StringTable.GetString4982(),StringTable.GetString4983()):Formatter.Localize(StringTable.GetString4980(),StringTable.GetString4981()));

    /// <summary>
    /// The text builds in stages and stops early. A different vehicle yields only the two work rows
    /// and a notice. The same vehicle adds the reading deltas. Image values are added only when the
    /// work order also matches.
    /// </summary>
    static string Comparison(ReplayFolder before,ReplayFolder after){
        string Row(ReplayFolder s)=>Name(s)+StringTable.GetString146()+(s.WorkOrderSource??StringTable.GetString3021())+StringTable.GetString152()+(s.WorkOrderStatus??StringTable.GetString3313());
        string work=Row(before)+StringTable.GetString4984()+Row(after);
        if(!before.IsSameVehicle(after))return work+StringTable.GetString4984()+Formatter.Localize(StringTable.GetString4985(),StringTable.GetString4986());
        string[] readings=before.CompareReadings(after).Select(FormatDeltaLine).ToArray();
        work=work+StringTable.GetString4984()+Formatter.Localize(StringTable.GetString4987(),StringTable.GetString4988())+StringTable.GetString146()
            +(readings.Length==0?Formatter.Localize(StringTable.GetString4989(),StringTable.GetString4990()):string.Join(StringTable.GetString4984(),readings))
            +StringTable.GetString4984()+Formatter.Localize(StringTable.GetString4991(),StringTable.GetString4992());
        if(!before.IsSameWorkOrder(after))return work+StringTable.GetString146()+Formatter.Localize(StringTable.GetString4993(),StringTable.GetString4994());
        string[] images=before.CompareImages(after).Select(FormatValueLine).ToArray();
        return work+StringTable.GetString146()+(images.Length==0?Formatter.Localize(StringTable.GetString4995(),StringTable.GetString4996()):string.Join(StringTable.GetString4984(),images));}
    /// <summary>
    /// Both raw values are converted with the unit in Item2 before the delta is taken, so the
    /// difference is in the displayed unit. For example, converted values 10 and 12.5 show a delta
    /// of 2.5.
    /// </summary>
    static string FormatDeltaLine((string,string,string,double,double) r){
        double before=UnitConverter.Convert(r.Item4,r.Item2),after=UnitConverter.Convert(r.Item5,r.Item2);
        return r.Item1+StringTable.GetString5285()+r.Item3+StringTable.GetString152()+UnitConverter.UnitLabel(r.Item2)+StringTable.GetString146()+FormatNumber(before)+StringTable.GetString3117()+FormatNumber(after)+StringTable.GetString5286()+FormatNumber(after-before);}
    /// <summary>
    /// Missing before or after values print a placeholder, and the trailing delta appears only when
    /// Item5 has a value.
    /// </summary>
    static string FormatValueLine((string,string,string?,string?,double?) r)=>
        r.Item1+StringTable.GetString251()+r.Item2+StringTable.GetString5287()+(r.Item3??StringTable.GetString3021())+StringTable.GetString3117()+(r.Item4??StringTable.GetString3021())
        +(r.Item5.HasValue?StringTable.GetString5286()+FormatNumber(r.Item5.Value):StringTable.GetString9());
    /// <summary>
    /// Numbers use the current culture, so decimal separators follow the user's locale.
    /// </summary>
    static string FormatNumber(double v)=>v.ToString(StringTable.GetString959(),CultureInfo.CurrentCulture);
}
