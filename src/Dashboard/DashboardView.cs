/*
 * Shows one card per alert source found in the session's current sample, or swaps in a signal
 * monitor page instead. Handle is the single entry point: it stores the session, then either
 * forwards it to the monitor or rebuilds the cards from CardBuilder results. Cards are pooled, so
 * new ones are created only when alerts outnumber them, and extra ones are hidden rather than
 * removed. Toggling the monitor or resizing the card panel replays Handle with the last session,
 * so nothing is drawn until Handle has run once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Alerts;
using App.Caching;
using J1939Frames;
using Resources;

namespace Dashboard;

internal sealed class DashboardView : UserControl, IResultSink
{
    private readonly Mirovia.Preview.MainWindow _w;
    private readonly StackPanel _ds = new() { Spacing = 8 };
    private readonly TextBlock _dem;
    private readonly TextBlock _trong;
    private readonly Button _monitorButton = new() { Content = StringTable.aZD(), Padding = new Thickness(10, 4) };
    private readonly ScrollViewer _cards;
    private readonly Grid _pages = new();
    /// <summary>
    /// Pool of card views in the same order as _ds children; while cards are shown, index i
    /// displays alerts[i].
    /// </summary>
    private readonly List<CardView> _the = new();
    private SignalDashboardView? _monitor;
    private bool _monitorVisible;
    /// <summary>
    /// Last session given to Handle, replayed by SetMonitorVisible and Refresh.
    /// </summary>
    private SessionController? _phien;

    internal DashboardView(Mirovia.Preview.MainWindow mainWindow)
    {
        _w = mainWindow;
        _dem = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _dem.Classes.Add(StringTable.ard());
        _trong = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(10, 8), IsVisible = false };
        _trong.Classes.Add(StringTable.arC());
        Button period = new Button { Content = StringTable.aZd(), Padding = new Thickness(10, 4) };
        period.Click += OnNavigateClick;
        DockPanel dockPanel = new DockPanel { Margin = new Thickness(12, 8, 12, 0), LastChildFill = true };
        WrapPanel header = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        _monitorButton.Classes.Add(StringTable.arO());
        _monitorButton.Margin = new Thickness(0, 0, 6, 0);
        _monitorButton.Click += OnMonitorClick;
        header.Children.Add(_monitorButton);
        header.Children.Add(period);
        DockPanel.SetDock(header, Dock.Right);
        dockPanel.Children.Add(header);
        dockPanel.Children.Add(_dem);
        StackPanel stackPanel = new StackPanel { Margin = new Thickness(8, 8, 8, 12), Spacing = 8 };
        stackPanel.Children.Add(_trong);
        stackPanel.Children.Add(_ds);
        _cards = new ScrollViewer { Content = stackPanel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        DockPanel dockPanel2 = new DockPanel();
        DockPanel.SetDock(dockPanel, Dock.Top);
        dockPanel2.Children.Add(dockPanel);
        _pages.Children.Add(_cards);
        dockPanel2.Children.Add(_pages);
        Content = dockPanel2;
        // Re-renders on resize so every card receives the new width from GetCardWidth.
        _ds.SizeChanged += OnCardsSizeChanged;
    }

    internal void SetMonitorVisible(bool visible)
    {
        // Repeated calls with the same state do nothing, so a toggle never re-renders twice.
        if (visible == _monitorVisible)
        {
            return;
        }
        _monitorVisible = visible;
        // The monitor is built on first show only and then stays in the _pages grid; switching
        // pages just flips visibility.
        if (visible && _monitor == null)
        {
            _monitor = new SignalDashboardView();
            _pages.Children.Add(_monitor);
        }
        _cards.IsVisible = !visible;
        // Safe to dereference: visible false only gets past the early return when _monitorVisible
        // was true, which means the monitor already exists.
        _monitor!.IsVisible = visible;
        _monitorButton.Content = (visible ? StringTable.aZE() : StringTable.aZD());
        if (_phien != null)
        {
            Handle(_phien);
        }
    }

    /// <summary>
    /// Counts visible cards only, since hidden pooled cards stay in _the.
    /// </summary>
    internal int CardCount => _the.Count((CardView card) => card.IsVisible);

    internal int SoDongHien => _the.Where((CardView card) => card.IsVisible).Sum((CardView card) => card.SoDongHien);

    public void Handle(SessionController session)
    {
        _phien = session;
        if (_monitorVisible)
        {
            _dem.Text = StringTable.aZe();
            _monitor!.Handle(session);
            return;
        }
        Measurement sample = session.CurrentSample;
        // A null sample yields no alerts, so every card hides and the empty-state text shows.
        List<AlertSource> alerts = ((sample != null) ? CardBuilder.FindAlertSources(sample) : new List<AlertSource>());
        _trong.Text = CardBuilder.NoAlertsText();
        _trong.IsVisible = alerts.Count == 0;
        string countText = StringTable.aZF() + alerts.Count;
        // Writes only on change to avoid needless text updates on each refresh.
        if (_dem.Text != countText)
        {
            _dem.Text = countText;
        }
        // Grows the pool to fit; with 3 cards and 5 alerts, 2 are added, while 2 alerts with 5
        // cards hides cards 2 to 4.
        while (_the.Count < alerts.Count)
        {
            CardView card = new CardView();
            _the.Add(card);
            _ds.Children.Add(card);
        }
        double width = GetCardWidth();
        for (int i = 0; i < _the.Count; i++)
        {
            bool shown = i < alerts.Count;
            if (_the[i].IsVisible != shown)
            {
                _the[i].IsVisible = shown;
            }
            if (shown)
            {
                CardBuilder.GetCardData(sample, alerts[i].Sa, out EcuSummary summary, out Dictionary<string, double> values, out Dictionary<string, string> texts);
                _the[i].Show(CardBuilder.BuildCard(alerts[i], summary, values, texts, false), width);
            }
        }
    }

    private double GetCardWidth()
    {
        // Floors the width at 200, so before layout, when Bounds width is 0, cards still get 200.
        return Math.Max(200.0, _ds.Bounds.Width);
    }

    private void Refresh()
    {
        if (_phien != null)
        {
            Handle(_phien);
        }
    }

    private void OnNavigateClick(object sender, RoutedEventArgs e)
    {
        _w.NavigateTo(StringTable.arZ());
    }

    private void OnMonitorClick(object sender, RoutedEventArgs e)
    {
        SetMonitorVisible(!_monitorVisible);
    }

    private void OnCardsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Refresh();
    }
}
