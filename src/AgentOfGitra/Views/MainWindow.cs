/*
 * Main-window code-behind that restores and tracks the saved window size, prepares the WSL service
 * and loads the view model when the window opens, and then refreshes the selected repository when
 * the window is activated or, while it is inactive, every ten seconds. Dragging repository tabs to
 * reorder them is spread across tunnel-routed pointer and key handlers. A press records a
 * candidate, movement past a threshold captures the pointer and starts edge auto-scroll, the drop
 * indicator computes a target index, and release asks the view model to move the tab. Every cancel
 * path goes through ResetTabDrag. The shared _branchDialogOpen and _refreshing flags keep the
 * search dialog and background refreshes from overlapping.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;
using Velopack;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by the second constructor; when it is null, OnOpened skips WSL preparation and the
    /// view-model load.
    /// </summary>
    private IWslService? _wslService;
    private GitCommandLogWindow? _commandLogWindow;
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Each tick refreshes only while the window is inactive, because activation already refreshes
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _tabDragScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// A non-null _tabDragPointer marks a pending press. _tabDragging turns true only after the
    /// pointer moves far enough, and ResetTabDrag clears all of these fields together.
    /// </summary>
    private IPointer? _tabDragPointer;
    private RepositoryViewModel? _draggedRepository;
    private RepositoryViewModel? _tabDragOriginalSelection;
    private string? _dragWorkspaceId;
    private Point _tabDragStart;
    private Point _tabDragPosition;
    private bool _tabDragging;
    /// <summary>
    /// True only during the Capture call, so a capture-lost event raised by that call does not
    /// cancel the drag it is starting.
    /// </summary>
    private bool _capturingTabPointer;
    /// <summary>
    /// -1 means there is no valid drop position.
    /// </summary>
    private int _tabDropIndex = -1;
    /// <summary>
    /// Stays false until OnOpened finishes, so refresh requests made earlier are ignored.
    /// </summary>
    private bool _ready;
    private bool _refreshing;
    private bool _branchDialogOpen;
    private string? _selectedRemoteBranch;
    private ContextMenu? _remoteBranchMenu;
    private UpdateManager? _updateManager;
    private UpdateInfo? _availableUpdate;
    private VelopackAsset? _preparedUpdate;
    private bool _applyingUpdate;
    private bool _closingAfterSave;
    private readonly WindowPreferencesStore _windowPreferences = new(null);
    /// <summary>
    /// Last size seen in the Normal state, kept separate so a maximized size never replaces it.
    /// </summary>
    private double _normalWidth = 1200;
    private double _normalHeight = 760;
    private bool _lastMaximized;
    private bool _windowPreferencesReady;

    public MainWindow() {
        InitializeComponent();
        ApplyTitleBarTheme();
        // When nothing is stored, the window keeps its declared size and the 1200 by 760 fallbacks
        // stay in the normal-size fields.
        var preferences = _windowPreferences.Load();
        if (preferences is not null)
        {
            _normalWidth = Width = preferences.Width;
            _normalHeight = Height = preferences.Height;
            _lastMaximized = preferences.IsMaximized;
            if (preferences.IsMaximized) WindowState = WindowState.Maximized;
        }
        // Raised only after restoring, so the Maximized state set above does not reach the
        // OnPropertyChanged tracking.
        _windowPreferencesReady = true;
        SizeChanged += OnWindowSizeChanged;
        _refreshTimer.Tick += OnRefreshTimerTick;
        _tabDragScrollTimer.Tick += OnTabDragScrollTick;
        // Tunnel routing with handledEventsToo lets the window see these events before child
        // controls and even after they mark them handled.
        AddHandler(PointerPressedEvent, OnTabDragPressed, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, OnRemoteBranchPointerPressed, RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, OnTabDragMoved, RoutingStrategies.Tunnel, true);
        AddHandler(PointerReleasedEvent, OnTabDragReleased, RoutingStrategies.Tunnel, true);
        AddHandler(PointerCaptureLostEvent, OnTabDragCaptureLost, RoutingStrategies.Tunnel, true);
        AddHandler(KeyDownEvent, OnTabDragKeyDown, RoutingStrategies.Tunnel, true);
        AddHandler(KeyDownEvent, OnRepositorySearchKeyDown, RoutingStrategies.Tunnel, true);
        Activated += OnWindowActivated;
        Deactivated += OnTabDragWindowDeactivated;
    }

    public MainWindow(IWslService wslService) : this() => _wslService = wslService;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        if (!_windowPreferencesReady || change.Property != WindowStateProperty) {
            return;
        }

        // Minimized and other states leave the flag unchanged, so a window minimized from
        // maximized still remembers being maximized.
        if (WindowState == WindowState.Maximized) {
            _lastMaximized = true;
        }
        else if (WindowState == WindowState.Normal) {
            _lastMaximized = false;
        }
    }

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e) {
        // Sizes reported while maximized or below the minimums are ignored, so a 1920-wide
        // maximized size is never stored as the normal width.
        if (WindowState != WindowState.Normal || e.NewSize.Width < MinWidth || e.NewSize.Height < MinHeight)
            return;
        _normalWidth = e.NewSize.Width; _normalHeight = e.NewSize.Height;
    }

    protected override async void OnOpened(EventArgs e) {
        base.OnOpened(e);
        if (_wslService is not null) {
            await _wslService.EnsureMultipleDistributionsAsync();
            await _wslService.EnsureAgentOfGitraRepositoryAsync();
        }
        // The refresh timer starts now, but its refreshes return early until loading completes and
        // _ready becomes true.
        _ready = false;
        _refreshTimer.Start();
        await UpdateCheckService.CheckInBackgroundAsync(_lifetimeCts.Token);
        if (_wslService is not null && DataContext is MainWindowViewModel viewModel) {
            await viewModel.LoadAsync();
        }
        _ready = true;
    }

    private void ApplyTitleBarTheme() {
        var handle = TryGetPlatformHandle();
        // Title-bar theming is applied only when the platform handle is a Win32 HWND.
        if (handle?.HandleDescriptor == "HWND") WindowsTitleBarTheme.Apply(handle.Handle);
    }

    private void OnWindowActivated(object? sender, EventArgs e) {
        RefreshActiveRepository();
    }

    private async void OnRepositorySearchKeyDown(object? sender, KeyEventArgs e) {
        // Requires exactly Control, so Ctrl+Shift+P is not intercepted.
        if (e.Key != Key.P || e.KeyModifiers != KeyModifiers.Control || _branchDialogOpen)
            return;
        e.Handled = true;
        await ShowRepositorySearchAsync();
    }

    private async void OpenRepositorySearch(object? sender, RoutedEventArgs e) => await ShowRepositorySearchAsync();

    private async Task ShowRepositorySearchAsync() {
        if (_branchDialogOpen || DataContext is not MainWindowViewModel viewModel || viewModel.IsBusy) return;
        // Held for the whole dialog lifetime, so a second Ctrl+P and background refreshes wait
        // until it closes.
        _branchDialogOpen = true;
        try {
            var selected = await new RepositorySearchWindow(viewModel).ShowDialog<RepositoryViewModel?>(this);
            if (selected is not null) await viewModel.OpenSearchResultAsync(selected);
        }
        finally { _branchDialogOpen = false; }
    }

    private void ScrollTabsLeft(object? sender, RoutedEventArgs e) => ScrollTabs(-180);
    private void ScrollTabsRight(object? sender, RoutedEventArgs e) => ScrollTabs(180);

    private void ScrollTabs(double delta) {
        var offset = RepositoryTabScroller.Offset;
        // Clamps between 0 and extent minus viewport. With extent 1000 and viewport 600, an offset
        // of 500 plus 180 becomes 400.
        RepositoryTabScroller.Offset = new Vector(
            Math.Clamp(offset.X + delta, 0, Math.Max(0, RepositoryTabScroller.Extent.Width - RepositoryTabScroller.Viewport.Width)),
            offset.Y);
    }

    private void OnTabWheelChanged(object? sender, PointerWheelEventArgs e) {
        if (RepositoryTabScroller.Extent.Width <= RepositoryTabScroller.Viewport.Width)
            return;
        // Horizontal wheel delta is preferred over vertical. A downward notch (Delta.Y -1) scrolls
        // 70 to the right.
        ScrollTabs(-(e.Delta.X != 0 ? e.Delta.X : e.Delta.Y) * 70);
        e.Handled = true;
    }

    private void OnTabScrollChanged(object? sender, ScrollChangedEventArgs e) {
        // The widths of the visible buttons are added back, because showing them shrinks the
        // viewport and would otherwise hide them again. The 0.5 margin absorbs rounding.
        var available = RepositoryTabScroller.Viewport.Width
            + (TabPrevious.IsVisible ? TabPrevious.Width : 0)
            + (TabNext.IsVisible ? TabNext.Width : 0);
        var showButtons = RepositoryTabScroller.Extent.Width > available + 0.5;
        TabPrevious.IsVisible = showButtons;
        TabNext.IsVisible = showButtons;
    }

    private void OnRepositoryTabSelectionChanged(object? sender, SelectionChangedEventArgs e) {
        if (sender is not ListBox list || list.SelectedItem is null)
            return;
        var selected = list.SelectedItem;
        // Posted at background priority so the container exists before BringIntoView. It is
        // skipped if the selection has changed again or a drag is running.
        Dispatcher.UIThread.Post(
            () => {
                if (!_tabDragging && ReferenceEquals(list.SelectedItem, selected)) {
                    (list.ContainerFromItem(selected) as Control)?.BringIntoView();
                }
            },
            DispatcherPriority.Background);
    }

    private void OnTabDragPressed(object? sender, PointerPressedEventArgs e) {
        // Clears a press that never became a drag before evaluating this one.
        if (_tabDragPointer is not null && !_tabDragging)
            ResetTabDrag();
        if (_tabDragPointer is not null
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || DataContext is not MainWindowViewModel viewModel
            || viewModel.SelectedWorkspace is not { } workspace
            || viewModel.IsBusy
            || e.Source is not Visual source
            || source is Button || source.FindAncestorOfType<Button>() is not null)
            return;
        var item = source as ListBoxItem ?? source.FindAncestorOfType<ListBoxItem>();
        // The container check confirms the item belongs to RepositoryTabList and is the live
        // container for that repository.
        if (item?.DataContext is not RepositoryViewModel repository
            || RepositoryTabList.ContainerFromItem(repository) != item
            || !viewModel.Repositories.Contains(repository))
            return;
        _tabDragPointer = e.Pointer;
        _draggedRepository = repository;
        // Pressing a tab may select it, so the previous selection is kept and restored once the
        // drag starts; dragging therefore never switches tabs.
        _tabDragOriginalSelection = viewModel.SelectedRepository;
        _dragWorkspaceId = workspace.Id;
        _tabDragStart = e.GetPosition(this);
    }

    private void OnTabDragMoved(object? sender, PointerEventArgs e) {
        if (!ReferenceEquals(e.Pointer, _tabDragPointer) || _draggedRepository is null)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
            ResetTabDrag();
            return;
        }
        if (!_tabDragging) {
            var position = e.GetPosition(this);
            // A move under 6 pixels on both axes, for example 5,5, stays a click.
            if (Math.Abs(position.X - _tabDragStart.X) < 6 && Math.Abs(position.Y - _tabDragStart.Y) < 6)
                return;
            _capturingTabPointer = true;
            try { e.Pointer.Capture(RepositoryTabList); }
            finally { _capturingTabPointer = false; }
            _tabDragging = true;
            if (DataContext is MainWindowViewModel viewModel
                && _tabDragOriginalSelection is { } originalSelection
                && viewModel.Repositories.Contains(originalSelection)) {
                viewModel.SelectedRepository = originalSelection;
            }
            _tabDragScrollTimer.Start();
        }
        // Stored relative to the scroller for the scroll tick and the indicator.
        _tabDragPosition = e.GetPosition(RepositoryTabScroller);
        UpdateTabDropIndicator();
        e.Handled = true;
    }

    private void OnTabDragScrollTick(object? sender, EventArgs e) {
        // Auto-scrolls only while the pointer is within 20 pixels above or below the strip. Within
        // 28 pixels of either edge, each 40 ms tick scrolls 14 pixels.
        if (!_tabDragging || _tabDragPosition.Y < -20 || _tabDragPosition.Y > RepositoryTabScroller.Bounds.Height + 20) return;
        var width = RepositoryTabScroller.Viewport.Width;
        if (_tabDragPosition.X < 28)
            ScrollTabs(-14);
        else if (_tabDragPosition.X > width - 28)
            ScrollTabs(14);
        UpdateTabDropIndicator();
    }

    private void UpdateTabDropIndicator() {
        // Reset first so that each early return leaves no drop target visible.
        _tabDropIndex = -1;
        TabDropIndicator.IsVisible = false;
        if (!_tabDragging
            || DataContext is not MainWindowViewModel viewModel
            || viewModel.SelectedWorkspace is not { } workspace
            || workspace.Id != _dragWorkspaceId
            || _draggedRepository is null
            || !viewModel.Repositories.Contains(_draggedRepository))
            return;
        var width = RepositoryTabScroller.Viewport.Width;
        if (_tabDragPosition.X < -30 || _tabDragPosition.X > width + 30 || _tabDragPosition.Y < -20 || _tabDragPosition.Y > RepositoryTabScroller.Bounds.Height + 20)
            return;
        var positionX = Math.Clamp(_tabDragPosition.X, 0, width);
        double indicatorLeft = 0;
        for (var index = 0; index < viewModel.Repositories.Count; index++) {
            if (RepositoryTabList.ContainerFromIndex(index) is not Control container
                || container.TranslatePoint(default, RepositoryTabScroller) is not { } position)
                return;
            // The target is the first tab whose midpoint lies right of the pointer; passing every
            // midpoint gives Count. With tabs at 0-100 and 100-200 and the pointer at 130, tab 0's
            // midpoint of 50 is passed, and tab 1's midpoint of 150 gives index 1 with the
            // indicator at 100.
            if (positionX < position.X + container.Bounds.Width / 2) {
                _tabDropIndex = index;
                indicatorLeft = position.X;
                break;
            }
            _tabDropIndex = index + 1;
            indicatorLeft = position.X + container.Bounds.Width;
        }
        if (_tabDropIndex < 0)
            return;
        // Shifted by 1 to centre a 2-pixel line, and clamped inside the scroller.
        Canvas.SetLeft(TabDropIndicator, Math.Clamp(indicatorLeft - 1, 0, Math.Max(0, RepositoryTabScroller.Bounds.Width - 2)));
        TabDropIndicator.IsVisible = true;
    }

    private async void OnTabDragReleased(object? sender, PointerReleasedEventArgs e) {
        if (!ReferenceEquals(e.Pointer, _tabDragPointer))
            return;
        // Copied before ResetTabDrag clears them.
        var wasDragging = _tabDragging;
        if (wasDragging) {
            _tabDragPosition = e.GetPosition(RepositoryTabScroller);
            UpdateTabDropIndicator();
        }
        var repository = _draggedRepository;
        var workspaceId = _dragWorkspaceId;
        var targetIndex = _tabDropIndex;
        ResetTabDrag();
        // A release without a drag is an ordinary click and stays unhandled, so tab selection
        // proceeds.
        if (!wasDragging) return;
        e.Handled = true;
        if (repository is not null && workspaceId is not null && targetIndex >= 0 && DataContext is MainWindowViewModel viewModel) {
            try {
                await viewModel.MoveRepositoryTabAsync(repository, targetIndex, workspaceId);
            }
            catch (Exception error) {
                // Failures surface as the status message instead of escaping the async void
                // handler.
                viewModel.StatusMessage = error.Message;
            }
        }
    }

    private void OnTabDragCaptureLost(object? sender, PointerCaptureLostEventArgs e) {
        // Cancels only for capture losses not caused by its own Capture call and when the tab list
        // no longer holds the pointer.
        if (_tabDragging && !_capturingTabPointer && ReferenceEquals(e.Pointer, _tabDragPointer) && !ReferenceEquals(e.Pointer.Captured, RepositoryTabList))
            ResetTabDrag();
    }

    private void OnTabDragWindowDeactivated(object? sender, EventArgs e) => ResetTabDrag();

    private void OnTabDragKeyDown(object? sender, KeyEventArgs e) {
        if (!_tabDragging || e.Key != Key.Escape)
            return;
        ResetTabDrag();
        e.Handled = true;
    }

    private void ResetTabDrag() {
        _tabDragScrollTimer.Stop();
        TabDropIndicator.IsVisible = false;
        var pointer = _tabDragPointer;
        _tabDragPointer = null;
        _draggedRepository = null;
        _tabDragOriginalSelection = null;
        _dragWorkspaceId = null;
        _tabDragging = false;
        _tabDropIndex = -1;
        // Releases the capture only if the tab list still holds it.
        if (ReferenceEquals(pointer?.Captured, RepositoryTabList))
            pointer.Capture(null);
    }

    private void OnRefreshTimerTick(object? sender, EventArgs e) {
        if (!IsActive) {
            RefreshActiveRepository();
        }
    }

    private async void RefreshActiveRepository() {
        // Skips while not ready, while already refreshing, while the dialog is open or an update
        // is being applied, while busy, or while any section of the selected repository is still
        // loading.
        if (!_ready || _refreshing || _branchDialogOpen || _applyingUpdate || DataContext is not MainWindowViewModel viewModel
            || viewModel.IsBusy || viewModel.SelectedRepository is not { IsRefreshing: false, IsLoading: false } repository
            || repository.WorkingTree.IsLoading || repository.Branches.IsLoading || repository.History.IsLoading || repository.Stashes.IsLoading) {
            return;
        }
        _refreshing = true;
        try { await viewModel.RefreshSelectedCommand.ExecuteAsync(null); }
        finally { _refreshing = false; }
    }

    private void OnRefsToggleChanged(object? sender, RoutedEventArgs e) {
        if ((sender as ToggleButton)?.FindAncestorOfType<Grid>() is not { } inner) return;
        // The toggle's grid may sit inside a two-row split grid. The matching row of the outer
        // five-row grid switches between Star when checked and Auto when unchecked.
        var content = inner.Parent is Grid { RowDefinitions.Count: 2 } split ? split : inner;
        if (content.Parent is not Grid grid || grid.RowDefinitions.Count != 5) return;
        grid.RowDefinitions[Grid.GetRow(content)].Height = (sender as ToggleButton)?.IsChecked == true
            ? GridLength.Star : GridLength.Auto;
        (grid as PanelLayoutGrid)?.Capture();
    }

    private void OnBranchPointerPressed(object? sender, PointerPressedEventArgs e) {
        // A right-click selects the node under the pointer so the context menu acts on it; a press
        // outside any node is marked handled.
        if (sender is not TreeView tree || !e.GetCurrentPoint(tree).Properties.IsRightButtonPressed)
            return;
        var item = e.Source as TreeViewItem ?? (e.Source as Visual)?.FindAncestorOfType<TreeViewItem>();
        if (item?.DataContext is RefTreeNodeViewModel node)
            tree.SelectedItem = node;
        else
            e.Handled = true;
    }

    private async void CopyLocalBranchName(object? sender, RoutedEventArgs e) {
        // Copies only nodes marked IsReference, using their full name.
        if (DataContext is MainWindowViewModel viewModel && viewModel.SelectedRepository?.Branches?.SelectedBranchNode is { IsReference: true } branch
            && Clipboard is IClipboard clipboard)
            await clipboard.SetTextAsync(branch.FullName);
    }

    private async void CopyRemoteBranchName(object? sender, RoutedEventArgs e) {
        // Copies the remembered remote branch name when one is set.
        if (_selectedRemoteBranch is { } branch && Clipboard is IClipboard clipboard)
            await clipboard.SetTextAsync(branch);
    }
}
