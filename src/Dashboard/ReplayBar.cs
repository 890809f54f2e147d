/*
 * Shows the transport bar for replaying a capture session: a play/pause button, a speed list, a
 * position slider, a status line, and buttons that open an event timeline or stop the replay. The
 * owning window calls UpdateFromWindow to push replay state into the controls, and user input goes
 * back through the active session's replay methods. The _setting flag keeps those pushed values
 * from being echoed back as user commands. The _pointer flag holds seeking back while the slider
 * is being dragged.
 */
using J1939Frames;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Mirovia.Preview;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dashboard
{
    internal sealed class ReplayBar : Border
    {
        private readonly Button _play;
        private readonly Button _timeline;
        private readonly Button _stop;
        private readonly ComboBox _speed;
        private readonly Slider _position;
        private readonly TextBlock _status;
        /// <summary>
        /// Speed steps offered in the list; its indexes match the speed list items one to one.
        /// </summary>
        private readonly double[] _rates = [.25, .5, 1, 2, 5, 10, 20];
        private MainWindow? _owner;
        /// <summary>
        /// True while UpdateFromWindow is writing control values, so the change handlers ignore
        /// those writes.
        /// </summary>
        private bool _setting;
        /// <summary>
        /// True between a pointer press and its release or capture loss on the slider; while set,
        /// the slider value is only a preview.
        /// </summary>
        private bool _pointer;
        /// <summary>
        /// Last session seen by UpdateFromWindow, used to clear a stale drag flag when the session
        /// changes.
        /// </summary>
        private CaptureSession? _seen;
        internal ReplayBar()
        {
            _play = CreateButton("");
            _timeline = CreateButton(Formatter.Localize("Timeline", "Timeline"));
            _stop = CreateButton(Formatter.Localize("Stop", "Stop"));
            _speed = new() { MinWidth = 70 };
            _position = new() { MinWidth = 110, Maximum = 1, SmallChange = 1000, LargeChange = 5000 };
            _status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            IsVisible = false; Padding = new Thickness(12, 7); BorderThickness = new Thickness(0, 1, 0, 0);
            Bind(BackgroundProperty, this.GetResourceObservable("PanelHoverBrush"));
            Bind(BorderBrushProperty, this.GetResourceObservable("PanelBorderBrush"));
            // Formats with the invariant culture so items read "x0.25" through "x20" with a dot in
            // every locale.
            _speed.ItemsSource = _rates.Select(c => "x" + c.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            AutomationProperties.SetName(_speed, Formatter.Localize("Replay speed", "Hız"));
            AutomationProperties.SetName(_position, Formatter.Localize("Replay position", "Konum"));
            // Toggles pause on the active session's replay and does nothing when no replay exists.
            _play.Click += (_, _) => { CaptureSession? state = _owner?.Phien.ActiveSession; ReplayState? replay = state?.Replay; if (replay != null) state!.SetReplayPaused(!replay.Paused); };
            _speed.SelectionChanged += (_, _) => { if (!_setting && _speed.SelectedIndex >= 0) _owner?.Phien.ActiveSession?.SetReplaySpeed(_rates[_speed.SelectedIndex]); };
            // Passing true also receives events the slider has already handled, so the drag flag
            // is set even though the slider consumes the press.
            _position.AddHandler(PointerPressedEvent, (_, _) => _pointer = true, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            _position.AddHandler(PointerReleasedEvent, (_, _) => { _pointer = false; SeekToSlider(); }, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            _position.PointerCaptureLost += (_, _) => _pointer = false;
            // While dragging, only the status text follows the thumb; a keyboard or other
            // non-pointer change seeks at once.
            _position.ValueChanged += (_, _) => { if (_setting) return; if (_pointer) _status.Text = TraceEntry.FormatDuration(_position.Value); else SeekToSlider(); };
            _timeline.Click += async (_, _) => await ShowTimelineAsync();
            _stop.Click += (_, _) => _owner?.ExitReplay();
            WrapPanel controls = new();
            foreach (Control control in new Control[] { _play, _speed, _timeline, _stop, _status })
            {
                control.Margin = new Thickness(0, 0, 8, 3); controls.Children.Add(control);
            }

            StackPanel row = new() { Spacing = 2 };
            row.Children.Add(controls); row.Children.Add(_position); Child = row;
        }
        /// <summary>
        /// Sends the slider value to the active session as the seek target, except while values are
        /// being set from state.
        /// </summary>
        private void SeekToSlider() { if (!_setting) _owner?.Phien.ActiveSession?.SeekReplay(_position.Value); }
        internal void UpdateFromWindow(MainWindow owner)
        {
            // Takes the replay from owner.Phien.ReplayHien first and falls back to the active
            // session's own replay.
            _owner = owner; CaptureSession? state = owner.Phien.ActiveSession; ReplayState? replay = owner.Phien.ReplayHien ?? state?.Replay;
            // A new session clears _pointer, so a drag that never sent its release cannot freeze
            // the position display.
            if (!ReferenceEquals(_seen, state)) { _seen = state; _pointer = false; }
            // Returns early while hidden and leaves the control values as they were.
            IsVisible = owner.Phien.DangXemReplay && replay != null; if (!IsVisible) return;
            _setting = true; try
            {
                _play.IsEnabled = _speed.IsEnabled = !replay!.Loading;
                _timeline.IsEnabled = !replay.Loading && replay.Events.Count > 0;
                _position.IsEnabled = !replay.Loading && replay.DurationMs > 0;
                _play.Content = replay.AtEnd ? Formatter.Localize("Replay", "Tekrar") : replay.Paused ? Formatter.Localize("Play", "Oynat") : Formatter.Localize("Pause", "Duraklat");
                _speed.SelectedIndex = Array.IndexOf(_rates, replay.Speed); _position.Maximum = Math.Max(1, replay.DurationMs);
                // Position and status are skipped during a drag so the user's thumb is not pulled
                // back.
                if (!_pointer)
                {
                    _position.Value = replay.PositionMs;
                    _status.Text = replay.Loading ? Formatter.Localize("Preparing replay…", "Replay hazırlanıyor…") :
                        replay.Seeking ? Formatter.Localize("Seeking replay…", "Replay konumlandırılıyor…") :
                        TraceEntry.FormatDuration(replay.PositionMs) + " / " + TraceEntry.FormatDuration(replay.DurationMs) + (replay.SkippedRows == 0 ? "" : " · " + replay.SkippedRows + Formatter.Localize(" event(s) skipped", replay.SkippedRows == 1 ? " atlanıyor" : " atlanıyor"));
                }
            }
            finally { _setting = false; }
        }
        private static Button CreateButton(string content) { Button button = new() { Content = content }; button.Classes.Add("subtle"); return button; }
        /// <summary>
        /// Pauses the replay, lists its events in a modal dialog, and seeks to the chosen event's
        /// time. It relies on UpdateFromWindow having set _owner.
        /// </summary>
        private async Task ShowTimelineAsync()
        {
            CaptureSession? state = _owner!.Phien.ActiveSession; ReplayState? replay = state?.Replay; if (replay == null) return;
            state!.SetReplayPaused(true);
            Window dialog = new()
            {
                Title = Formatter.Localize("Replay Timeline", "Replay Zaman Çizelgesi"),
                Width = Math.Clamp(_owner.ClientSize.Width - 40, 350, 820), Height = Math.Clamp(_owner.ClientSize.Height - 40, 260, 560),
                ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.Bind(BackgroundProperty, dialog.GetResourceObservable("PanelHoverBrush"));
            ListBox list = new()
            {
                ItemsSource = replay.Events, ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TraceEntry>((item, _) => item == null ? null :
                    new TextBlock { Text = TraceEntry.FormatDuration(item.Milliseconds) + " · " + item.Title + (string.IsNullOrEmpty(item.Source) ? "" : " · " + item.Source) + (string.IsNullOrEmpty(item.Name) ? "" : " · " + item.Name) + (string.IsNullOrEmpty(item.DisplayDetail) ? "" : " · " + item.DisplayDetail), TextWrapping = TextWrapping.Wrap })
            };
            Button go = CreateButton(Formatter.Localize("Go", "Git")); go.IsDefault = true;
            Button cancel = CreateButton(Formatter.Localize("Cancel", "İptal")); cancel.IsCancel = true;
            cancel.Click += (_, _) => dialog.Close();
            // Closing with the entry makes it the result of ShowDialog; Cancel or Escape yields
            // null.
            go.Click += (_, _) => { if (list.SelectedItem is TraceEntry item) dialog.Close(item); };
            list.SelectionChanged += (_, _) => go.IsEnabled = list.SelectedItem != null;
            // Preselects the last event at or before the current position. For example, events at
            // 0, 400 and 900 ms with the position at 500 select the one at 400.
            list.SelectedItem = replay.Events.LastOrDefault(c => c.Milliseconds <= replay.PositionMs) ?? replay.Events.FirstOrDefault();
            dialog.Opened += (_, _) => { _ = list.Focus(); if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem); };
            dialog.Content = new Grid
            {
                Margin = new Thickness(12), RowSpacing = 8,
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    list,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, [Grid.RowProperty] = 1, Children = { go, cancel } }
                }
            };
            TraceEntry? selected = await dialog.ShowDialog<TraceEntry?>(_owner);
            // Seeks only if the same session is still active after the dialog closes, so a choice
            // is never applied to a session opened in the meantime.
            if (selected != null && _owner.Phien.ActiveSession == state) state.SeekReplay(selected.Milliseconds);
        }
    }
}
