/*
 * Shows a signal dashboard with three sections: browsing and pinning the signals in the current
 * snapshot, watching pinned series over a recent time window, and recording runs, adding markers
 * and exporting a window around a marker. The host calls Handle with a SessionController. Handle
 * throttles work to at most once every 250 ms. It rebuilds the signal catalogue when the snapshot
 * changes, then refreshes the pick lists, the watch rows, the chart and the recording controls.
 * Pinned series, runs, markers and saved captures all live in the session's RecordingMonitor. This
 * view only mirrors that state and sends user actions to it. Per-signal state is kept in three
 * dictionaries keyed by SignalReference, and they are cleared together whenever the active session
 * object changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alerts;
using App.Caching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using J1939Frames;
using Resources;

namespace Dashboard;
internal sealed class SignalDashboardView:UserControl,IResultSink
{
 /// <summary>
 /// _available holds the latest reading for each signal in the current snapshot. _rows and _colors
 /// hold the watch row and the colour slot (0–5) for each series currently shown.
 /// </summary>
 readonly Dictionary<SignalReference,SignalRow>_rows;readonly Dictionary<SignalReference,int>_colors;readonly Dictionary<SignalReference,SignalReading>_available;
 readonly Stopwatch _timer;
 readonly TextBox _search;readonly ComboBox _sources,_preset,_signals,_window;readonly Button _pin,_pinPreset;
 readonly TextBlock _browseStatus,_watchStatus,_cabinStatus,_regenerationScope;readonly StackPanel _watch;
 readonly TimeBandChart _chart;
 readonly Button _startStop,_mark,_export,_retry;readonly TextBox _label;readonly ComboBox _markers;
 readonly NumericUpDown _before,_after;readonly TextBlock _recordStatus,_exportStatus;
 /// <summary>
 /// _lastBom and _lastData are compared by reference to spot a new session or snapshot.
 /// _configuring blocks RefreshSignalOptions while the source list is being replaced. _nextRender
 /// is the stopwatch time before which Handle skips its work.
 /// </summary>
 SessionController? _session;CaptureSession? _lastBom;Snapshot? _lastData;bool _configuring;bool _exporting;long _nextRender;
 public SignalDashboardView()
 {
  _rows=[];_colors=[];_available=[];_timer=Stopwatch.StartNew();
  _search=new(){Watermark=StringTable.GetString5202()};_sources=new(){MaxDropDownHeight=290};
  _preset=new(){ItemsSource=new[]{StringTable.GetString5203(),StringTable.GetString2528(),StringTable.GetString2503(),StringTable.GetString5204(),StringTable.GetString5205(),StringTable.GetString5206()},SelectedIndex=0};
  _signals=new(){PlaceholderText=StringTable.GetString5207(),MaxDropDownHeight=320};
  // The window choices are 10, 30, 60 and 120 seconds, and index 1 selects 30 s by default.
  _window=new(){ItemsSource=new[]{10,30,60,120}.Select(p=>new WindowOption(p)).ToArray(),SelectedIndex=1};
  _pin=CreateButton(StringTable.GetString5208());_pinPreset=CreateButton(StringTable.GetString5209());
  _browseStatus=CreateText(StringTable.GetString4551());_watchStatus=CreateText(StringTable.GetString4551());_cabinStatus=CreateText(StringTable.GetString4551());
  _regenerationScope=CreateText(StringTable.GetString4551(),StringTable.GetString5210());
  _watch=new(){Spacing=5};_chart=new();
  _startStop=CreateButton(StringTable.GetString5211());_mark=CreateButton(StringTable.GetString5212());_export=CreateButton(StringTable.GetString5213());_retry=CreateButton(StringTable.GetString5214());
  // The marker label cannot be longer than the recorder's marker length.
  _label=new(){Watermark=StringTable.GetString5215(),MaxLength=SessionRecorder.MarkerLength,Width=225};_markers=new(){PlaceholderText=StringTable.GetString5216(),MaxWidth=330,MinWidth=165};
  _before=CreateSecondsInput(5);_after=CreateSecondsInput(10);
  _recordStatus=CreateText(StringTable.GetString4528());_exportStatus=CreateText(StringTable.GetString4551());
  _startStop.Classes.Add(StringTable.GetString4556());_retry.IsVisible=false;
  foreach(var c in new Control[]{_search,_sources,_signals})c.HorizontalAlignment=HorizontalAlignment.Stretch;
  WithName(_search,StringTable.GetString5217());WithName(_sources,StringTable.GetString5218());WithName(_signals,StringTable.GetString5219());WithName(_preset,StringTable.GetString5220());WithName(_cabinStatus,StringTable.GetString5221());WithName(_regenerationScope,StringTable.GetString5222());WithName(_window,StringTable.GetString5223());
  WithName(_label,StringTable.GetString5224());WithName(_markers,StringTable.GetString5225());WithName(_before,StringTable.GetString5226());WithName(_after,StringTable.GetString5227());
  Content=new ScrollViewer{HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,Content=new StackPanel{Spacing=10,
   Margin=new(10,8,10,12),
   Children={
    Section(StringTable.GetString5228(),[_search,_sources,Row(_preset,_pinPreset),_cabinStatus,_regenerationScope,_signals,Row(_pin),_browseStatus]),
    Section(StringTable.GetString5229(),[Row(_window),_watch,_watchStatus,_chart]),
    Section(StringTable.GetString5230(),[Row(_startStop,_retry),_recordStatus,Row(_label,_mark),Row(_markers),Row(Labeled(StringTable.GetString5231(),_before),Labeled(StringTable.GetString5232(),_after),_export),_exportStatus])
   }}};
  // Changing the search text, the source or the preset all rebuild the signal list. Changing the
  // window only redraws the watch area.
  _search.TextChanged+=(_,_)=>RefreshSignalOptions();_sources.SelectionChanged+=(_,_)=>RefreshSignalOptions();_preset.SelectionChanged+=(_,_)=>RefreshSignalOptions();
  _signals.SelectionChanged+=(_,_)=>UpdatePinButtons();_window.SelectionChanged+=(_,_)=>RefreshWatch();
  _pin.Click+=(_,_)=>{if(_signals.SelectedItem is SignalOption selected)PinSignals(new[]{selected.Key});};
  _pinPreset.Click+=(_,_)=>PinSignals(_signals.Items.OfType<SignalOption>().Select(p=>p.Key).ToArray());
  // Pressing Enter in the label box adds a marker only when the Mark button is enabled, so the key
  // follows the same limits as the button.
  _startStop.Click+=(_,_)=>ToggleRecording();_mark.Click+=(_,_)=>AddMarker();_label.KeyDown+=(_,e)=>
  {if(e.Key==Avalonia.Input.Key.Enter&&_mark.IsEnabled){AddMarker();e.Handled=true;}};
  _markers.SelectionChanged+=(_,_)=>UpdateExportState();_before.ValueChanged+=(_,_)=>UpdateExportState();_after.ValueChanged+=(_,_)=>UpdateExportState();
  // The two refresh calls at the end give the controls their first state before any session has
  // arrived.
  _retry.Click+=(_,_)=>{_session?.Monitor.RetrySave();UpdateRecordingState();};_export.Click+=async(_,_)=>await ExportSelectedAsync();RefreshSignalOptions();UpdateRecordingState();
 }
 public void Handle(SessionController session)
 {
  // A different ActiveSession object means a new session. All cached readings, rows and colour
  // slots are dropped, and _nextRender is reset so this call renders at once instead of waiting
  // out the throttle.
  _session=session;if(!ReferenceEquals(_lastBom,session.ActiveSession)){_lastBom=session.ActiveSession;_lastData=null;_available.Clear();_rows.Clear();_colors.Clear();_watch.Children.Clear();UpdateCatalogue(null);_nextRender=0;}
  // With a 250 ms step, calls at 0, 100 and 260 ms do the work at 0 and 260 ms only.
  var ms=_timer.ElapsedMilliseconds;if(ms<_nextRender)return;_nextRender=ms+250;
  var anh=session.CurrentSample;if(!ReferenceEquals(anh?.DuLieuKenh,_lastData))UpdateCatalogue(anh?.DuLieuKenh);
  // Cabin presets depend on live evidence, not just on the catalogue, so their list is rebuilt on
  // every rendered tick.
  if(IsCabinPreset(SelectedPreset))RefreshSignalOptions();UpdateRecordingState();RefreshWatch();
 }
 void UpdateCatalogue(Snapshot? data)
 {
  // The new map is keyed by SignalReference. If two readings have the same key, the later one
  // replaces the earlier.
  var previousData=_lastData;_lastData=data;var next=new Dictionary<SignalReference,SignalReading>();
  if(data!=null)foreach(var p in data.Readings)next[new SignalReference(p)]=p;
  // The catalogue counts as changed when the number of signals differs, or when any signal is new
  // or has a different ComponentId.
  var catalogueChanged=_available.Count!=next.Count||next.Any(p=>!_available.TryGetValue(p.Key,out var d)||d.Nguon.ComponentId!=p.Value.Nguon.ComponentId);
  _available.Clear();foreach(var p in next)_available.Add(p.Key,p.Value);
  // The early return is taken only when neither the catalogue nor the snapshot's source list has
  // changed. _available has already been refreshed with the new readings by this point.
  if(!catalogueChanged&&previousData!=null&&data!=null&&previousData.Nguon.SequenceEqual(data.Nguon))return;
  // Sources come from the snapshot's own list and from every reading's source. TryAdd keeps the
  // component name from the snapshot list when both are present.
  var sources=new Dictionary<BusSource,string>();if(data!=null){foreach(var p in data.Nguon)sources[new BusSource(p)]=p.ComponentId;foreach(var p in data.Readings)sources.TryAdd(new BusSource(p.Nguon),p.Nguon.ComponentId);}
  // The first entry has a null key and means "all sources". The other entries are sorted by label,
  // ignoring case.
  var options=new List<SourceOption>{new(default,StringTable.GetString5233())};options.AddRange(sources.Select(p=>new SourceOption(p.Key,p.Key.Label+ComponentSuffix(p.Value))).OrderBy(p=>p.Label,StringComparer.OrdinalIgnoreCase));
  _configuring=true;var selected=(_sources.SelectedItem as SourceOption?)?.Key;
  // ItemsSource is replaced only when the options really differ, so the dropdown is not reset on
  // every tick. The old selection is found again by key. If it is gone, FindIndex returns -1,
  // which Math.Max turns into 0, the all-sources entry.
  if(!_sources.Items.OfType<SourceOption>().SequenceEqual(options)){_sources.ItemsSource=options;_sources.SelectedIndex=Math.Max(0,options.FindIndex(p=>p.Key==selected));}
  _configuring=false;RefreshSignalOptions();
 }
 void RefreshSignalOptions()
 {
  if(_configuring)return;
  var source=(_sources.SelectedItem as SourceOption?)?.Key;var preset=SelectedPreset;
  var cabinPreset=IsCabinPreset(preset);var cabin=cabinPreset?EvaluateCabin(preset):null;
  _cabinStatus.IsVisible=cabinPreset;if(cabinPreset)_cabinStatus.Text=DescribeCabin(cabin);
  _regenerationScope.IsVisible=preset==SystemGroup.DpfRegeneration;
  // Search text is split on spaces into trimmed terms, and empty entries are dropped.
  var terms=(_search.Text??StringTable.GetString9()).Split(' ',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
  var pinned=_session?.Monitor.GetSeriesKeys().ToHashSet()??[];
  // A signal is a candidate when it matches the chosen source and is not already pinned. With a
  // cabin preset, it must also match one evaluated evidence line that has a value. Otherwise it
  // must pass SignalFilter for the preset. After that it has to match the search terms.
  var option=_available.Where(p=>(source==null||p.Key.Source==source.Value)&&!pinned.Contains(p.Key))
   .Where(p=>cabinPreset?cabin!=null&&cabin.Dong.Any(q=>q.Mau.HasValue&&q.Tin.Matches(p.Value,cabin.Nguon)):SignalFilter.Matches(preset,p.Key))
   .Select(p=>new SignalOption(p.Key,DisplayName(p.Key)+StringTable.GetString152()+p.Key.Code+StringTable.GetString152()+p.Key.Source.Label+ComponentSuffix(p.Value.Nguon.ComponentId)))
   .Where(p=>MatchesSearch(p,terms))
   .OrderBy(p=>p.Label,StringComparer.OrdinalIgnoreCase).ToList();
  if(!_signals.Items.OfType<SignalOption>().SequenceEqual(option))
  {
   var selected=(_signals.SelectedItem as SignalOption?)?.Key;_signals.ItemsSource=option;
   // The previous selection is kept if it is still in the list. If it is gone and exactly one
   // option remains, that option is selected. Otherwise the selection is cleared (-1).
   var index=option.FindIndex(p=>p.Key==selected);_signals.SelectedIndex=index<0&&option.Count==1?0:index;
  }
  _browseStatus.Text=_available.Count==0?StringTable.GetString5236()
   :$"{option.Count}{StringTable.GetString5234()}{pinned.Count}{StringTable.GetString868()}{RecordingMonitor.WatchLimit}{StringTable.GetString5235()}";
  UpdatePinButtons();
 }
 static bool MatchesSearch(SignalOption option,string[] terms)
 {
  // Exactly two terms where the second is a plain unsigned integer, such as a prefix followed by
  // "190", are treated as a numeric lookup. There are three prefixes: one for the number of a PGN
  // signal, one for the number of a non-PGN signal, and one for the PGN itself. Any other prefix
  // falls through to the text match.
  if(terms.Length==2&&int.TryParse(terms[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int value))
  {
   var prefix=terms[0].ToUpperInvariant();
   if(prefix==StringTable.GetString1413())return option.Key.Pgn.HasValue&&option.Key.Number==value;
   if(prefix==StringTable.GetString5237())return !option.Key.Pgn.HasValue&&option.Key.Number==value;
   if(prefix==StringTable.GetString5238())return option.Key.Pgn==value;
  }
  // Every term must be found, ignoring case, in either the display label or the raw signal name.
  return terms.All(term=>option.Label.Contains(term,StringComparison.OrdinalIgnoreCase)||option.Key.Signal.Contains(term,StringComparison.OrdinalIgnoreCase));
 }
 /// <summary>
 /// SelectedIndex -1 becomes 0, and the index is cast straight to SystemGroup, so the order of the
 /// preset entries is the enum order.
 /// </summary>
 SystemGroup SelectedPreset=>(SystemGroup)Math.Max(0,_preset.SelectedIndex);
 static bool IsCabinPreset(SystemGroup p)=>p is SystemGroup.CabPower or SystemGroup.BrakeCruisePto;
 EvidenceCapture.CaptureResult? EvaluateCabin(SystemGroup preset)
 {
  // The evaluation runs only when the active session's ChayThu is true. In every other case it
  // returns null, and both the list and the pin action then find no cabin candidates.
  if(_session?.ActiveSession?.ChayThu!=true)return null;
  var anh=_session.CurrentSample;var vin=VehicleIdentityParser.Parse(anh?.Vin,true);
  return EvidenceCapture.Evaluate(_lastData,vin,preset==SystemGroup.CabPower?ControlFunction.CabPower:ControlFunction.BrakeCruisePto,_session.Monitor.ResolvePlaybackMs(anh));
 }
 /// <summary>
 /// When scope is established, the text joins a header, the source channel, and each evidence line
 /// that has no sample, with a suffix telling whether that line is old, invalid or missing.
 /// </summary>
 static string DescribeCabin(EvidenceCapture.CaptureResult? cabin)=>cabin==null?StringTable.GetString5239():cabin.PhamVi switch{
  SensorStatus.KhacCauHinh=>StringTable.GetString5240(),SensorStatus.NhieuKenh=>StringTable.GetString5241(),SensorStatus.ChuaXacDinh=>StringTable.GetString5242(),
  _=>string.Join(StringTable.GetString152(),new[]{StringTable.GetString5243(),StringTable.GetString4696()+cabin.Nguon.Kenh.ToString(),StringTable.GetString5244()}.Concat(cabin.Dong.Where(p=>p.TrangThai!=ReadingValidity.CoMau).Select(p=>p.Tin.Nhan+(p.TrangThai==ReadingValidity.Cu?StringTable.GetString5410():p.TrangThai==ReadingValidity.KhongHopLe?StringTable.GetString5411():StringTable.GetString5412()))))};
 /// <summary>
 /// The watch list holds at most <see cref="RecordingMonitor.WatchLimit"/> (6) pinned series, which has to
 /// stay in step with the six colour slots.
 /// </summary>
 void UpdatePinButtons(){bool preset=_preset.SelectedIndex>0;int available=RecordingMonitor.WatchLimit-(_session?.Monitor.GetSeriesKeys().Length??0);int candidates=_signals.Items.Count;
  // available is the number of watch slots still free. Pinning the whole preset is allowed only
  // when every current candidate fits. When they do not, the button shows a message instead of the
  // count.
  _signals.IsEnabled=candidates>0;_pin.IsEnabled=available>0&&_signals.SelectedItem!=null;
  _pinPreset.IsVisible=preset;_pinPreset.IsEnabled=preset&&candidates>0&&candidates<=available;
  _pinPreset.Content=candidates>available&&preset?StringTable.GetString5246():StringTable.GetString5245()+candidates+StringTable.GetString8();}
 void PinSignals(IEnumerable<SignalReference> keys)
 {
  if(_session==null)return;var preset=SelectedPreset;
  var cabinPreset=IsCabinPreset(preset);var cabin=cabinPreset?EvaluateCabin(preset):null;
  foreach(var key in keys)
  {
   // Keys that have vanished from the current snapshot since the list was built are skipped
   // without notice.
   if(!_available.TryGetValue(key,out var sample))continue;
   if(!cabinPreset)
   {
    _session.Monitor.TryAddSeries(sample,null,null);
    continue;
   }
   // For cabin presets, a signal is pinned only if an evidence line with a value still matches it.
   // The series then carries that line's maximum age and a predicate, so later samples keep being
   // checked against the same source.
   var tin=cabin!=null?cabin.Dong.FirstOrDefault(p=>p.Mau.HasValue&&p.Tin.Matches(sample,cabin.Nguon))?.Tin:null;
   if(tin!=null)_session.Monitor.TryAddSeries(sample,tin.ToiDaMs,p=>tin.Matches(p,cabin!.Nguon));
  }
  RefreshSignalOptions();RefreshWatch();
 }
 void RefreshWatch()
 {
  if(_session==null||_window.SelectedItem is not WindowOption boundedWindow)return;var monitor=_session.Monitor;
  // The window ends at the playback position and reaches back by the chosen seconds, never below
  // zero. For example, now = 45000 ms with a 60 s window gives from = 0.
  var now=Math.Max(0,monitor.ResolvePlaybackMs(_session.CurrentSample));var from=Math.Max(0,now-(boundedWindow.Seconds*1000.0));
  var live=monitor.GetSeriesWindows(from,now);var shown=live.Select(p=>p.Key).ToHashSet();
  // Rows for series that are no longer shown are removed, and their colour slots are freed for
  // reuse.
  foreach(var key in _rows.Keys.Where(p=>!shown.Contains(p)).ToArray()){_watch.Children.Remove(_rows[key]);_rows.Remove(key);_colors.Remove(key);}
  foreach(var item in live)
  {
   if(!_rows.TryGetValue(item.Key,out var row))
   {
    // A new series takes the lowest of the six colour slots not already in use.
    int color=Enumerable.Range(0,6).First(p=>!_colors.ContainsValue(p));_colors.Add(item.Key,color);
    // The unpin callback removes the series and refreshes both lists. It then moves focus to the
    // signal list, or to the search box when the list is disabled, because the button that had
    // focus is gone.
    row=new(item.Key,color,()=>{monitor.RemoveSeries(item.Key);RefreshSignalOptions();RefreshWatch();if(_signals.IsEnabled)_signals.Focus();else _search.Focus();});_rows.Add(item.Key,row);_watch.Children.Add(row);
   }
   row.Update(item,from,now);
  }
  // The || is evaluated before ?:. Markers are shown while a run is active, or when the last
  // capture's SessionPath equals the current snapshot's MaPhien.
  var status=monitor.GetRunState();var markers=status.Item1||monitor.Last?.SessionPath==_lastData?.MaPhien?status.Item4:Array.Empty<Marker>();
  _watchStatus.Text=live.Length==0?StringTable.GetString5248():StringTable.GetString5247();
  _chart.SetData(live,_colors,markers,from,now);
 }
 void ToggleRecording()
 {
  // The stop reason passed here is the same string that DescribeEndReason checks first. Starting
  // passes a snapshot of the active session and the MonitorLive flag. Clearing the export status
  // removes a result left over from the previous capture.
  if(_session==null)return;var monitor=_session.Monitor;if(monitor.GetRunState().Item1)monitor.EndRun(StringTable.GetString5249(),null);else monitor.TryBeginRun(_session.ActiveSession?.Snapshot(),_session.MonitorLive);
  _exportStatus.Text=StringTable.GetString9();UpdateRecordingState();
 }
 /// <summary>
 /// A blank label is replaced by a default one. The text box is cleared only when the monitor
 /// accepts the marker, so a rejected label stays available for editing.
 /// </summary>
 void AddMarker(){if(_session==null)return;if(_session.Monitor.TryAddMarker(string.IsNullOrWhiteSpace(_label.Text)?StringTable.GetString5250():_label.Text,_session.ActiveSession?.Snapshot()))_label.Text=StringTable.GetString9();UpdateRecordingState();RefreshWatch();}
 void UpdateRecordingState()
 {
  // The run-state tuple is read as: Item1 running, Item2 the count shown in the status text, Item3
  // the run start in playback ms, and Item4 the markers.
  var monitor=_session?.Monitor;var status=monitor?.GetRunState();bool on=status?.Item1==true;bool saving=monitor?.Saving==true;var error=monitor?.SaveError;
  var blocked=RecordingMonitor.CheckReadiness(_session?.CurrentSample,_session?.MonitorLive==true);
  // Stop is always allowed during a run. Start is blocked while saving, after a save error, or
  // when readiness reports a reason. Markers are capped below MarkerLimit per run.
  _startStop.Content=on?StringTable.GetString5251():StringTable.GetString5211();_startStop.IsEnabled=on||(!saving&&error==null&&blocked==null);_mark.IsEnabled=on&&status!.Value.Item4.Length<SessionRecorder.MarkerLimit;
  _label.IsEnabled=_mark.IsEnabled;_retry.IsVisible=error!=null;_retry.IsEnabled=error!=null&&!saving;
  // While running, elapsed time is playback ms minus Item3, shown in seconds. For example, 12500 −
  // 2500 = 10000 ms gives 10 s. When idle, the text shows the readiness reason or a summary of the
  // last capture, with any readiness reason on a new line. It shows the error message after a
  // failed save, and a saving text otherwise.
  _recordStatus.Text=on?string.Concat(StringTable.GetString91(),(Math.Max(0,monitor!.ResolvePlaybackMs(_session!.CurrentSample)-status!.Value.Item3)/1000.0).ToString(StringTable.GetString182()),StringTable.GetString3874(),status.Value.Item2.ToString(StringTable.GetString1620()),StringTable.GetString5257())
   :!saving?error==null?monitor?.Last is not{} last?blocked??StringTable.GetString5252()
    :string.Concat(StringTable.GetString5253(),last.SampleCount.ToString(StringTable.GetString1620()),StringTable.GetString5254(),DescribeEndReason(last.EndReason),StringTable.GetString152(),Path.GetFileName(last.SessionPath))
     +(blocked==null?StringTable.GetString9():Environment.NewLine+blocked)
    :StringTable.GetString5255()+error.Message:StringTable.GetString5256();
  // Markers can be chosen for export only when no run is active and nothing is being saved.
  var markers=on||saving?Array.Empty<Marker>():status?.Item4??[];
  // The marker list is replaced only when it changes. The previous choice is kept if it is still
  // present, otherwise the newest marker is selected.
  if(!_markers.Items.OfType<Marker>().SequenceEqual(markers)){var selected=_markers.SelectedItem;_markers.ItemsSource=markers;_markers.SelectedItem=selected is Marker m&&markers.Contains(m)?selected:markers.LastOrDefault();}
  _markers.IsEnabled=markers.Length>0;_before.IsEnabled=_after.IsEnabled=_markers.IsEnabled;UpdateExportState();
 }
 /// <summary>
 /// Known end reasons are mapped to display texts, and any other reason gets one generic text.
 /// </summary>
 static string DescribeEndReason(string reason)
 {
  if(reason==StringTable.GetString5249())return StringTable.GetString5258();
  if(reason==StringTable.GetString4650())return StringTable.GetString5259();
  if(reason==StringTable.GetString4687())return StringTable.GetString5260();
  if(reason==StringTable.GetString4649())return StringTable.GetString5261();
  if(reason==StringTable.GetString4645())return StringTable.GetString5262();
  return StringTable.GetString5263();
 }
 /// <summary>
 /// An empty box counts as 0 seconds, and fractional values are cut off.
 /// </summary>
 static int ReadSeconds(NumericUpDown control)=>(int)(control.Value??0);
 void UpdateExportState()
 {
  // Export needs the last capture to produce a window for the chosen marker and the before/after
  // seconds.
  _export.IsEnabled=!_exporting&&_markers.IsEnabled&&(_session?.Monitor.Last?.GetWindow(_markers.SelectedItem as Marker,ReadSeconds(_before),ReadSeconds(_after))!=null);
  // The "no data in window" message is cleared only when it is still the current text, so an
  // earlier export result or error stays visible.
  if(!_exporting&&_markers.SelectedItem!=null&&!_export.IsEnabled)_exportStatus.Text=StringTable.GetString5264();
  else if(_exportStatus.Text==StringTable.GetString5264())_exportStatus.Text=StringTable.GetString9();
 }
 async Task ExportSelectedAsync()
 {var capture=_session?.Monitor.Last;if(capture==null)return;
  var marker=_markers.SelectedItem as Marker;if(marker==null||_exporting)return;
  var range=capture.GetWindow(marker,ReadSeconds(_before),ReadSeconds(_after));var top=TopLevel.GetTopLevel(this);if(range==null||top==null)return;
  // _exporting disables the Export button for the whole time the picker is open and the file is
  // written. The finally block turns it back on, even when the picker is cancelled.
  _exporting=true;UpdateExportState();
  try{
   // The suggested file name uses the first eight characters of the capture id and the marker id.
   using var file=await top.StorageProvider.SaveFilePickerAsync(new(){Title=StringTable.GetString5413(),SuggestedFileName=string.Concat(StringTable.GetString5414(),capture.Id.Substring(0,8),StringTable.GetString5415(),marker.id.ToString(),StringTable.GetString5416()),
    DefaultExtension=StringTable.GetString5417(),FileTypeChoices=[new(StringTable.GetString5418()){Patterns=[StringTable.GetString5419()]}],ShowOverwritePrompt=true});
   if(file==null)return;
   // A local path is written atomically on a worker thread. Other storage is written through a
   // stream, which is first truncated so that an overwritten longer file leaves no old bytes at
   // the end. The text is UTF-8 without a byte-order mark.
   if(file.TryGetLocalPath() is{} path)await Task.Run(()=>capture.WriteFileAtomic(path,range.Value.Item1,range.Value.Item2));
   else{await using var stream=await file.OpenWriteAsync();stream.SetLength(0);
    await using var writer=new StreamWriter(stream,new System.Text.UTF8Encoding(false));await Task.Run(()=>capture.WriteSamples(writer,range.Value.Item1,range.Value.Item2));}
   // Item3 is the number of samples written. Item1 and Item2 are the window bounds in ms, shown in
   // seconds.
   _exportStatus.Text=string.Concat(StringTable.GetString5420(),range.Value.Item3.ToString(StringTable.GetString1620()),StringTable.GetString5254(),(range.Value.Item1/1000.0).ToString(StringTable.GetString3417()),StringTable.GetString1009(),(range.Value.Item2/1000.0).ToString(StringTable.GetString3417()),StringTable.GetString5421());
  }catch(Exception exception){_exportStatus.Text=StringTable.GetString5422()+exception.Message;}
  finally{_exporting=false;UpdateExportState();}
 }
 static string ComponentSuffix(string s)=>string.IsNullOrWhiteSpace(s)?StringTable.GetString9():StringTable.GetString152()+s;
 static string DisplayName(SignalReference key)=>UnitFormatter.FormatSignal(key.Signal);
 /// <summary>
 /// The before/after inputs accept whole seconds from 0 to 300.
 /// </summary>
 static NumericUpDown CreateSecondsInput(int value)=>new(){Value=value,Minimum=0,Maximum=300,Increment=1,Width=105,VerticalAlignment=VerticalAlignment.Center,FormatString=StringTable.GetString182()};
 static T WithName<T>(T control,string name)where T:Control{Avalonia.Automation.AutomationProperties.SetName(control,name);return control;}
 static TextBlock CreateText(string role,string? text=null)=>new(){Text=text,TextWrapping=TextWrapping.Wrap,Classes={role}};
 static Button CreateButton(string text)=>new(){Content=text,Padding=new(10,5),MinHeight=33,Classes={StringTable.GetString4552()}};
 static StackPanel Labeled(string label,Control control)=>new(){Spacing=7,Orientation=Orientation.Horizontal,
  Children={new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center},control}};
 static WrapPanel Row(params Control[] children)
 {
  // Row changes the margin of each child it receives, so any margin set earlier on those controls
  // is overwritten.
  var p=new WrapPanel();foreach(var c in children)
  {c.Margin=new(0,0,7.0,5);p.Children.Add(c);}return p;
 }
 static Border Section(string title,params Control[] children)
 {
  var p=new StackPanel{Spacing=7.0};p.Children.Add(CreateText(StringTable.GetString4531(),title));
  foreach(var c in children)p.Children.Add(c);
  return new Border{Child=p,Classes={StringTable.GetString4530()}};
 }
 /// <summary>
 /// A watch row for one pinned series. Its left border takes the chart colour for the row's slot
 /// and is repainted when the theme changes.
 /// </summary>
 sealed class SignalRow:Border
 {
  readonly TextBlock _title,_value,_stats,_source;readonly int _color;
  public SignalRow(SignalReference key,int color,Action unpin)
  {
   _title=CreateText(StringTable.GetString4528());_value=CreateText(StringTable.GetString4528());_stats=CreateText(StringTable.GetString4551());_source=CreateText(StringTable.GetString4551());
   _color=color;
   _title.FontWeight=FontWeight.SemiBold;
   _value.FontFamily=RenderHelpers.ChuSo;_value.FontSize=16;
   var remove=WithName(CreateButton(StringTable.GetString5400()),string.Concat(StringTable.GetString5401(),DisplayName(key),StringTable.GetString247(),key.Source.Label));remove.Click+=(_,_)=>unpin();
   var stack=new StackPanel{Spacing=2,Children={_title,_source,_value,_stats}};var grid=new Grid
   {ColumnDefinitions=new ColumnDefinitions(StringTable.GetString5000()),Children={stack}};Grid.SetColumn(remove,1);
   remove.Margin=new(8,0,0,0);grid.Children.Add(remove);Child=grid;Padding=new(8,4);BorderThickness=new(3,0,0,0);
   ActualThemeVariantChanged+=(_,_)=>UpdateBorder();
  }
  void UpdateBorder()=>BorderBrush=TimeBandChart.GetColorBrush(this,_color);
  public void Update(SeriesSnapshot item,double fromMs,double toMs)
  {
   var sample=item.Latest;string unit=TimeBandChart.GetUnitLabel(item.Seed);_title.Text=DisplayName(item.Key)+StringTable.GetString152()+item.Key.Code;
   _source.Text=item.Key.Source.Label+ComponentSuffix(sample.Nguon.ComponentId);
   // A sample stamped after the window end, which can happen when playback is behind, is not shown
   // and is treated as expired. A value that is not finite is treated the same way.
   var value=sample.ThoiDiemMs<=toMs?SamplePoint.FiniteValueOf(sample):null;var state=value.HasValue?sample.Classify(toMs,item.FreshMs):DataFreshness.HetHan;
   var stale=sample.ThoiDiemMs<=toMs?(sample.AgeMs(toMs)/1000.0).ToString(StringTable.GetString187())+StringTable.GetString5403():StringTable.GetString5402();
   _value.Text=(value.HasValue?FormatValue(value.Value,sample)+(unit==StringTable.GetString4562()?StringTable.GetString9():StringTable.GetString247()+unit):StringTable.GetString5404())+StringTable.GetString152()+(state==DataFreshness.Cu?StringTable.GetString5405():StringTable.GetString9())+stale;
   _value.Foreground=RenderHelpers.FindBrush(this,state==DataFreshness.Cu?StringTable.GetString4508():StringTable.GetString4501());
   // A null Min means no samples in the window. The text then gives the window length in seconds
   // instead. Partial adds a note that the window is only partly covered.
   _stats.Text=item.Min==null?StringTable.GetString5406()+((toMs-fromMs)/1000.0).ToString(StringTable.GetString269())+StringTable.GetString158():
    string.Concat(StringTable.GetString5407(),FormatValue(item.Min.Value,item.Seed),StringTable.GetString5408(),FormatValue(item.Max!.Value,item.Seed),unit==StringTable.GetString4562()?StringTable.GetString9():StringTable.GetString247()+unit,item.Partial?StringTable.GetString5409():StringTable.GetString9());
   UpdateBorder();
  }
  static string FormatValue(double value,SignalReading sample)
  {
   // One unit string is swapped for another before conversion. A null unit is passed on as a
   // fallback string.
   var unit=sample.Unit==StringTable.GetString571()?StringTable.GetString1116():sample.Unit??StringTable.GetString9();
   return UnitConverter.Convert(value,unit).ToString(StringTable.GetString959(),System.Globalization.CultureInfo.InvariantCulture);
  }
 }
 readonly record struct WindowOption(int Seconds){public override string ToString()=>string.Concat(StringTable.GetString5398(),Seconds.ToString(),StringTable.GetString158());}
 /// <summary>
 /// A null Key stands for all sources, and the source filter treats it that way.
 /// </summary>
 internal readonly record struct SourceOption(BusSource? Key,string Label){public override string ToString()=>Label;}
 internal readonly record struct SignalOption(SignalReference Key,string Label){public override string ToString()=>Label;}
}
