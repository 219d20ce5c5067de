/*
 * Hosts the commit history list and opens the dialogs for tagging, rewording, deleting, moving,
 * rebasing and combining commits. The row template from the axaml is attached to the code-built
 * list. Selection changes flow into HistoryViewModel through SetSelectedCommits. Each menu action
 * follows the same order: fetch a preview from the view model, stop if it is null, show a dialog,
 * and run the view model operation only when the dialog is confirmed. Any operation that rewrites
 * published refs also receives the user's acknowledgement.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using AgentOfGitra.Models;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class HistoryView : UserControl
{
    /// <summary>The axaml holds the commit row template; the layout around it is built in code.</summary>
    public HistoryView()
    {
        InitializeComponent();
        // Content is read as the row template before BuildLayout runs. The cast throws if Content
        // is not an IDataTemplate.
        var rowTemplate = (IDataTemplate)Content!;
        BuildLayout();
        // The template goes to the first ListBox among the logical descendants, so one must exist
        // once BuildLayout has run, or First throws.
        this.GetLogicalDescendants().OfType<ListBox>().First().ItemTemplate = rowTemplate;
    }

    private void OnHistorySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The selection is copied into an array that holds only commit rows. Any other item type
        // is dropped.
        if (DataContext is HistoryViewModel history && sender is ListBox list)
            history.SetSelectedCommits(list.SelectedItems!.OfType<CommitGraphRowViewModel>().ToArray());
    }

    /// <summary>A right click on a row outside the selection selects that row, so the menu acts on it.</summary>
    private void OnHistoryPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only right clicks are handled here; left-click selection is left to the ListBox.
        if (sender is not ListBox list || !e.GetCurrentPoint(list).Properties.IsRightButtonPressed) return;
        // The pointer source is usually a visual inside the row, so the code walks up the tree to
        // the owning ListBoxItem.
        var item = e.Source as ListBoxItem ?? (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>();
        // If the row is already part of the selection, a multi-selection is kept intact; otherwise
        // the selection becomes just that row.
        if (item?.DataContext is CommitGraphRowViewModel row && !list.SelectedItems!.Contains(row)) list.SelectedItem = row;
    }

    /// <summary>
    /// If the refs are main and dev, the text reads "(main, dev)". With no published refs the box
    /// is hidden and stays unchecked, so callers that test IsChecked == true pass false.
    /// </summary>
    private static CheckBox Acknowledge(IReadOnlyList<string> publishedRefs) => new()
    {
        Content = $"I understand that published history ({string.Join(", ", publishedRefs)}) will be rewritten",
        IsVisible = publishedRefs.Count > 0
    };

    private async void OnCreateTag(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless a row is selected and the host is a MainWindow, because
        // ShowBranchDialog lives on MainWindow.
        if (DataContext is not HistoryViewModel { SelectedRow: { } row } history || TopLevel.GetTopLevel(this) is not MainWindow owner) return;
        var name = new TextBox { Watermark = "Tag name", MinWidth = 300 };
        // The tag name is trimmed, and empty input reaches CreateTagAsync as an empty string.
        if (await owner.ShowBranchDialog("Create tag", [new TextBlock { Text = $"Tag {row.ShortHash}: {row.Subject}", TextWrapping = TextWrapping.Wrap }, name], "Create"))
            await history.CreateTagAsync(row.Hash, (name.Text ?? string.Empty).Trim());
    }

    private async void OnRenameSelected(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel history || TopLevel.GetTopLevel(this) is not MainWindow owner) return;
        // Rewording uses the rename preview, and its first commit supplies the editable message.
        var preview = await history.GetRenamePreviewAsync();
        if (preview is null) return;
        var message = new TextBox { Text = preview.Commits[0].Message, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100 };
        var acknowledge = Acknowledge(preview.PublishedRefs);
        // The new message is saved through CombineAsync with the rename preview.
        if (await owner.ShowBranchDialog("Edit commit message", [message, acknowledge], "Save"))
            await history.CombineAsync(preview, message.Text ?? string.Empty, acknowledge.IsChecked == true);
    }

    private async void OnDeleteSelected(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel history || TopLevel.GetTopLevel(this) is not MainWindow owner) return;
        // Deleting reuses the rename preview to find the commit, its branch and any published
        // refs.
        var preview = await history.GetRenamePreviewAsync();
        if (preview is null) return;
        var acknowledge = Acknowledge(preview.PublishedRefs);
        var prompt = new TextBlock { Text = $"Delete commit {preview.Commits[0].Hash[..8]} from {preview.Branch}? Its changes are removed from the branch.", TextWrapping = TextWrapping.Wrap };
        if (await owner.ShowBranchDialog("Delete commit", [prompt, acknowledge], "Delete"))
            await history.DeleteCommitAsync(preview, acknowledge.IsChecked == true);
    }

    private async void OnMoveSelected(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel history || TopLevel.GetTopLevel(this) is not MainWindow owner) return;
        var preview = await history.GetMovePreviewAsync();
        if (preview is null) return;
        var name = new TextBox { Watermark = "New branch name", MinWidth = 300 };
        var acknowledge = Acknowledge(preview.PublishedRefs);
        // The count shown is the number of commits the preview will move.
        var prompt = new TextBlock { Text = $"Move {preview.Commits.Count} commit(s) from {preview.Branch} to a new branch:", TextWrapping = TextWrapping.Wrap };
        if (await owner.ShowBranchDialog("Move to new branch", [prompt, name, acknowledge], "Move"))
            await history.MoveCommitsAsync(preview, (name.Text ?? string.Empty).Trim(), acknowledge.IsChecked == true);
    }

    private async void OnRebaseSelected(object? sender, RoutedEventArgs e)
    {
        // The target is the selected row's hash; only a Window is required here because the
        // MainWindow check happens inside ShowRebaseDialogAsync.
        if (DataContext is HistoryViewModel { SelectedRow: { } row } history && TopLevel.GetTopLevel(this) is Window owner)
            await ShowRebaseDialogAsync(owner, history, row.Hash);
    }

    /// <summary>Shows what a rebase onto the target rewrites; published commits need the acknowledgement, or the rebase is refused.</summary>
    public static async Task ShowRebaseDialogAsync(Window owner, HistoryViewModel history, string target)
    {
        // The method is public and accepts any Window, but it returns silently unless that window
        // is a MainWindow.
        if (owner is not MainWindow window) return;
        var preview = await history.GetRebasePreviewAsync(target);
        if (preview is null) return;
        var acknowledge = Acknowledge(preview.PublishedRefs);
        var prompt = new TextBlock { Text = $"Rebase {preview.CommitCount} commit(s) of {preview.CurrentBranch} onto {target}?", TextWrapping = TextWrapping.Wrap };
        if (await window.ShowBranchDialog("Rebase", [prompt, acknowledge], "Rebase"))
            await history.StartRebaseAsync(preview, acknowledge.IsChecked == true);
    }

    private async void OnCombineSelected(object sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel history || TopLevel.GetTopLevel(this) is not Window owner) return;
        var preview = await history.GetCombinePreviewAsync();
        if (preview is null) return;
        var model = new CommitCombineDialogViewModel(preview);
        // The dialog is built by hand because it needs a message picker and a live-enabled confirm
        // button.
        var dialog = new Window { Title = "Combine commits", Width = 560, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#080E0D") };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = $"Combine {preview.Commits.Count} consecutive commits on {preview.Branch}.", TextWrapping = TextWrapping.Wrap });
        // Labels follow the order of preview.Commits, so SelectedIndex maps directly to
        // SelectedMessageIndex. A hash such as abc is used whole, giving "abc  subject".
        var choices = new ComboBox { ItemsSource = preview.Commits.Select(item => item.Hash[..Math.Min(8, item.Hash.Length)] + "  " + item.Message.Split('\n')[0]).ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var message = new TextBox { Text = model.Message, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100 };
        // Unlike Acknowledge, visibility comes from model.HasPublishedRefs and the text lists no
        // refs.
        var acknowledge = new CheckBox { Content = "I understand that published history will be rewritten", IsVisible = model.HasPublishedRefs };
        var confirm = new Button { Content = "Combine" };
        // Copies the edited text and the acknowledgement state into the model, then enables
        // Combine only when model.CanCombine allows it.
        void update()
        {
            model.Message = message.Text ?? string.Empty;
            model.Acknowledged = !model.HasPublishedRefs || acknowledge.IsChecked == true;
            confirm.IsEnabled = model.CanCombine;
        }
        choices.SelectionChanged += (_, __) =>
        {
            model.SelectedMessageIndex = choices.SelectedIndex;
            // Picking a commit replaces any edited text with that commit's message. Setting Text
            // raises TextChanged, which runs update.
            message.Text = model.Message;
        };
        message.TextChanged += (_, __) => update();
        acknowledge.IsCheckedChanged += (_, __) => update();
        panel.Children.Add(new TextBlock { Text = "Use message from:" });
        panel.Children.Add(choices);
        panel.Children.Add(message);
        // The newer-commits warning is added only when the model supplies one.
        if (!string.IsNullOrEmpty(model.NewerCommitsWarning)) panel.Children.Add(new TextBlock { Text = model.NewerCommitsWarning!, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = model.PublishedWarning, Foreground = Brush.Parse("#E3B341"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(acknowledge);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" }; cancel.Click += (_, __) => dialog.Close(false);
        confirm.Click += (_, __) => dialog.Close(true);
        actions.Children.Add(cancel); actions.Children.Add(confirm); panel.Children.Add(actions);
        // update runs once before the dialog opens so the confirm button starts in the right
        // state.
        dialog.Content = panel; update();
        // The Cancel button closes with false. The acknowledgement passed on uses the same rule as
        // update.
        if (await dialog.ShowDialog<bool>(owner)) await history.CombineAsync(preview, message.Text ?? string.Empty, !model.HasPublishedRefs || acknowledge.IsChecked == true);
    }
}
