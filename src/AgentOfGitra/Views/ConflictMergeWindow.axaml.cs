/*
 * Shows a conflict's left and right comparison lists side by side and keeps their vertical
 * scrolling in step. A left click on a row in either list passes that row and its side to the
 * resolver view model. The constructor that takes a resolver subscribes to its events, finds the
 * lists' scroll viewers once the window has opened, and detaches all handlers on Closed. A change
 * of active row scrolls both lists to it, and Resolved closes the window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class ConflictMergeWindow : Window
{
    private ScrollViewer? _leftScroll;
    private ScrollViewer? _rightScroll;
    /// <summary>
    /// Set while one viewer's offset is copied to the other, so the ScrollChanged raised on the
    /// target is not mirrored back onto the source.
    /// </summary>
    private bool _synchronizingScroll;

    public ConflictMergeWindow()
    {
        InitializeComponent();
        // Tunnel routing with handledEventsToo lets the window see the press even when a control
        // inside the list has already handled it.
        LeftComparison.AddHandler(
            PointerPressedEvent,
            OnComparisonPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        RightComparison.AddHandler(
            PointerPressedEvent,
            OnComparisonPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    public ConflictMergeWindow(ConflictResolverViewModel resolver)
        : this()
    {
        DataContext = resolver;
        resolver.Resolved += OnResolved;
        resolver.PropertyChanged += OnResolverPropertyChanged;
        Opened += (_, _) => SetupComparisonScroll(resolver);
        Closed += (_, _) =>
        {
            resolver.Resolved -= OnResolved;
            resolver.PropertyChanged -= OnResolverPropertyChanged;
            if (_leftScroll is not null)
                _leftScroll.ScrollChanged -= OnComparisonScroll;
            if (_rightScroll is not null)
                _rightScroll.ScrollChanged -= OnComparisonScroll;
        };
    }

    private void SetupComparisonScroll(ConflictResolverViewModel resolver)
    {
        // Takes the first ScrollViewer in each list's visual tree; if either is missing, that side
        // is never synchronized.
        _leftScroll = LeftComparison.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        _rightScroll = RightComparison.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

        if (_leftScroll is not null)
            _leftScroll.ScrollChanged += OnComparisonScroll;
        if (_rightScroll is not null)
            _rightScroll.ScrollChanged += OnComparisonScroll;

        ScrollToActive(resolver);
    }

    private void OnComparisonScroll(object? sender, ScrollChangedEventArgs e)
    {
        if (_synchronizingScroll || sender is not ScrollViewer source)
            return;

        var target = ReferenceEquals(source, _leftScroll) ? _rightScroll : _leftScroll;
        if (target is null)
            return;

        _synchronizingScroll = true;
        try
        {
            // Only the vertical offset is copied, and the target keeps its own horizontal
            // position: left scrolled to Y=240 moves right to (right.X, 240).
            target.Offset = new Avalonia.Vector(target.Offset.X, source.Offset.Y);
        }
        finally
        {
            _synchronizingScroll = false;
        }
    }

    private void OnComparisonPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBox panel ||
            !e.GetCurrentPoint(panel).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (e.Source is not Visual source)
            return;

        // The press may land on content inside an item, so this walks up to the containing
        // ListBoxItem.
        var item = source as ListBoxItem ?? source.FindAncestorOfType<ListBoxItem>();
        if (item?.DataContext is not ConflictComparisonRow row ||
            DataContext is not ConflictResolverViewModel resolver)
        {
            return;
        }

        // Marked handled so later handlers registered without handledEventsToo ignore it; the flag
        // is true only for presses in the left list.
        e.Handled = true;
        resolver.ChooseComparisonRow(row, ReferenceEquals(panel, LeftComparison));
    }

    private void OnResolverPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConflictResolverViewModel.ActiveComparisonRow) ||
            sender is not ConflictResolverViewModel resolver)
        {
            return;
        }

        // Background priority defers scrolling behind higher-priority queued work such as layout,
        // so it runs after the lists update.
        Dispatcher.UIThread.Post(
            () => ScrollToActive(resolver),
            DispatcherPriority.Background);
    }

    private void ScrollToActive(ConflictResolverViewModel resolver)
    {
        var row = resolver.ActiveComparisonRow;
        if (row is null)
            return;

        LeftComparison.ScrollIntoView(row);
        RightComparison.ScrollIntoView(row);
    }

    private void OnResolved(object? sender, EventArgs e) => Close();

    private void CloseWindow(object? sender, RoutedEventArgs e) => Close();
}
