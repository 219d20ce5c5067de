/*
 * Shows a search window over the view model's repositories and closes with the chosen
 * RepositoryViewModel as its result. Each edit to the query runs SearchRepositories again and
 * rebuilds the list, and each result is drawn as a title line above a trimmed description line.
 * Selection drives the favorite button's label and enabled state. Toggling a favorite awaits the
 * view model and then refreshes, keeping the same repository selected. Escape closes with no
 * result, Enter opens the selection, and Down moves focus from the query box into the list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public sealed class RepositorySearchWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private readonly TextBox _query;
    private readonly ListBox _results;
    private readonly Button _favorite;

    public RepositorySearchWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        Title = "Find repository";
        Width = 640;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#080E0D");
        _query = new TextBox { Watermark = "Search by name, path, tag or workspace" };
        _results = new ListBox { ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<RepositorySearchResult>(BuildResultItem) };
        _favorite = new Button();
        var open = new Button { Content = "Open" };
        var cancel = new Button { Content = "Cancel" };
        _query.TextChanged += OnQueryTextChanged;
        _results.SelectionChanged += OnResultsSelectionChanged;
        _results.DoubleTapped += OnResultsDoubleTapped;
        _favorite.Click += OnFavoriteClick;
        open.Click += OnOpenClick;
        cancel.Click += OnCancelClick;
        KeyDown += OnSearchKeyDown;
        Opened += OnWindowOpened;
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { _favorite, cancel, open } };
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10, Margin = new Thickness(16), Children = { _query, _results, buttons } };
        Grid.SetRow(_results, 1);
        Grid.SetRow(buttons, 2);
        Content = layout;
        // Fills the list before the window opens, so a result is already selected when it first
        // appears.
        RefreshResults();
    }

    /// <summary>
    /// Keeps the current selection unless a repository is passed in; if it is no longer among the
    /// results, the first item is selected, and an empty list leaves nothing selected and disables
    /// the favorite button.
    /// </summary>
    private void RefreshResults(RepositoryViewModel? selected = null)
    {
        selected ??= (_results.SelectedItem as RepositorySearchResult)?.Repository;
        var items = _viewModel.SearchRepositories(_query.Text);
        _results.ItemsSource = items;
        // Compares by repository instance rather than by result object, because every search hands
        // out a fresh list of results.
        _results.SelectedItem = items.FirstOrDefault(item => ReferenceEquals(item.Repository, selected)) ?? items.FirstOrDefault();
        UpdateFavorite();
    }

    private void UpdateFavorite()
    {
        var selected = _results.SelectedItem as RepositorySearchResult;
        _favorite.IsEnabled = selected != null;
        _favorite.Content = selected?.Repository.IsFavorite == true ? "Remove from favorites" : "Add to favorites";
    }

    private async Task ToggleFavoriteAsync()
    {
        if (_results.SelectedItem is not RepositorySearchResult selected) return;
        // Disabling blocks repeat clicks while the save is pending; the refresh below turns the
        // button back on through UpdateFavorite.
        _favorite.IsEnabled = false;
        try { await _viewModel.SetFavoriteAsync(selected.Repository, !selected.Repository.IsFavorite); }
        catch (Exception ex) { _viewModel.StatusMessage = $"Unable to save favorite: {ex.Message}"; }
        // Passing the captured repository restores its selection even if it was changed during the
        // await, and the refresh still runs after a failed save so the label matches the stored
        // state.
        RefreshResults(selected.Repository);
    }

    private void OpenSelected()
    {
        // Close with a value hands the repository to the code that awaited the dialog; with no
        // selection the window stays open.
        if (_results.SelectedItem is RepositorySearchResult selected) Close(selected.Repository);
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            OpenSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Down && _query.IsFocused)
        {
            _results.Focus();
            e.Handled = true;
        }
    }

    private void OnQueryTextChanged(object? sender, TextChangedEventArgs e)
    {
        RefreshResults();
    }

    private void OnResultsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateFavorite();
    }

    /// <summary>
    /// Failures from the save are caught inside ToggleFavoriteAsync and reported through
    /// StatusMessage.
    /// </summary>
    private async void OnFavoriteClick(object? sender, RoutedEventArgs e)
    {
        await ToggleFavoriteAsync();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        OpenSelected();
    }

    private void OnResultsDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual source) return;
        // The tap source is often a TextBlock inside the item template, so the handler walks up to
        // the enclosing ListBoxItem; taps on empty list space find none and are ignored.
        var container = source as ListBoxItem ?? source.FindAncestorOfType<ListBoxItem>();
        if (container?.DataContext is not RepositorySearchResult result) return;
        _results.SelectedItem = result;
        OpenSelected();
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        _query.Focus();
    }

    private static Control BuildResultItem(RepositorySearchResult? item, INameScope scope)
    {
        // A null item gets an empty TextBlock rather than a title and description.
        if (item == null) return new TextBlock();
        var panel = new StackPanel { Spacing = 3, Margin = new Thickness(4) };
        panel.Children.Add(new TextBlock { Text = item.Title, Foreground = Brush.Parse("#F2F7F3") });
        panel.Children.Add(new TextBlock
        {
            Text = item.Description,
            FontSize = 11,
            Foreground = Brush.Parse("#91A9A0"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        return panel;
    }
}
