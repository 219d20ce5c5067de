/*
 * Code-behind for a panel of changed files. It sets item templates for the unstaged list, the
 * staged list and the unstaged tree, and routes stage, unstage, discard, ignore and
 * commit-and-push actions to the WorkingTreeViewModel in DataContext. A right-click first selects
 * the row under the pointer, then the context request builds a new menu for that row's file.
 * Handlers return quietly when DataContext or the top-level window is not the expected type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using AgentOfGitra.ViewModels;
using System.Linq;

namespace AgentOfGitra.Views;

public partial class WorkingTreeView : UserControl
{
    public WorkingTreeView()
    {
        InitializeComponent();
        // Both lists share one item builder and differ only in the key string passed to it. The
        // tree template takes each node's Children as its child items.
        UnstagedList.ItemTemplate = new FuncDataTemplate<ChangedFileViewModel>((_, _) => BuildFileListItem("UnstagedVisual"));
        StagedList.ItemTemplate = new FuncDataTemplate<ChangedFileViewModel>((_, _) => BuildFileListItem("StagedVisual"));
        UnstagedTree.ItemTemplate = new FuncTreeDataTemplate<FileTreeNodeViewModel>((_, _) => BuildFileTreeItem(), node => node.Children);
    }

    /// <summary>
    /// This handler is async void because it is an event handler. It does nothing when no file is
    /// selected.
    /// </summary>
    private async void StageCurrentFile(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkingTreeViewModel workingTree &&
            workingTree.SelectedChangedFile is { } file)
        {
            await workingTree.RunFileActionAsync(file, "stage");
        }
    }

    private async void UnstageCurrentFile(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkingTreeViewModel workingTree &&
            workingTree.SelectedChangedFile is { } file)
        {
            await workingTree.RunFileActionAsync(file, "unstage");
        }
    }

    private void FileContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control control ||
            DataContext is not WorkingTreeViewModel workingTree ||
            TopLevel.GetTopLevel(this) is not MainWindow window)
        {
            return;
        }

        // A row's data is either a flat list entry or a tree node. A tree node whose File is null
        // gets no menu.
        var file = control.DataContext is ChangedFileViewModel direct
            ? direct
            : control.DataContext is FileTreeNodeViewModel node
                ? node.File
                : null;
        if (file is null)
        {
            return;
        }

        var stage = new MenuItem
        {
            Header = "Stage",
            IsEnabled = !workingTree.IsLoading && file.CanStage
        };
        // This is true only when the row sits inside the unstaged list or unstaged tree.
        // GetDiscardTargets uses it to choose the files to discard.
        var unstagedContext = control.FindAncestorOfType<ListBox>() == UnstagedList ||
                              control.FindAncestorOfType<TreeView>() == UnstagedTree;
        var discardFiles = workingTree.GetDiscardTargets(file, unstagedContext);
        var discard = new MenuItem
        {
            Header = "Discard…",
            IsEnabled = !workingTree.IsLoading &&
                        discardFiles.All(item => item.CanStage && !item.IsConflict)
        };
        var thisFile = new MenuItem { Header = "This file", IsEnabled = !workingTree.IsLoading };
        var folder = new MenuItem
        {
            Header = "Containing folder",
            IsEnabled = !workingTree.IsLoading && file.Path.Contains('/')
        };
        var ignore = new MenuItem
        {
            Header = "Add to .gitignore",
            ItemsSource = new[] { thisFile, folder }
        };

        // Enabled states are fixed when the menu is built. The handlers act on the file and
        // targets captured at that moment.
        stage.Click += async (_, _) => await workingTree.RunFileActionAsync(file, "stage");
        discard.Click += async (_, _) =>
        {
            var paths = string.Join("\n", discardFiles.Select(item => item.Path));
            // The dialog lists the target paths, one per line. Files are discarded only if the
            // user confirms.
            var confirmed = await window.ShowBranchDialog("Discard changes", [new TextBlock
            {
                Text = "Discard unstaged changes? Staged changes are kept. Untracked files will be permanently deleted.\n\n" + paths,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }], "Discard");
            if (confirmed)
            {
                await workingTree.DiscardFilesAsync(discardFiles);
            }
        };
        thisFile.Click += async (_, _) => await workingTree.RunFileActionAsync(file, "ignore-file");
        folder.Click += async (_, _) => await workingTree.RunFileActionAsync(file, "ignore-directory");

        var menu = new ContextMenu { ItemsSource = new[] { stage, discard, ignore } };
        // Setting Handled stops the request from travelling further once this menu is open.
        control.ContextMenu = menu;
        menu.Open(control);
        e.Handled = true;
    }

    /// <summary>
    /// Selects the right-clicked row if it is not already selected.
    /// </summary>
    private void OnFilePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control ||
            !e.GetCurrentPoint(control).Properties.IsRightButtonPressed)
        {
            return;
        }

        // The selection changes only when the clicked row is not already selected, so a
        // right-click inside a multi-selection keeps it. The row is found from the event source or
        // its nearest ancestor item.
        if (sender is ListBox listBox &&
            (e.Source as ListBoxItem ?? (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>()) is { } item &&
            listBox.SelectedItems?.Contains(item.DataContext) != true)
        {
            listBox.SelectedItem = item.DataContext;
        }
        else if (sender is TreeView treeView &&
                 (e.Source as TreeViewItem ?? (e.Source as Visual)?.FindAncestorOfType<TreeViewItem>()) is { } treeItem &&
                 treeView.SelectedItems?.Contains(treeItem.DataContext) != true)
        {
            treeView.SelectedItem = treeItem.DataContext;
        }
    }

    private async void CommitAndPush(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkingTreeViewModel workingTree ||
            TopLevel.GetTopLevel(this) is not MainWindow { DataContext: MainWindowViewModel shell } window)
        {
            return;
        }

        // The repository is matched by its WorkingTree reference. Nothing further happens if none
        // matches or the commit reports failure.
        var repository = shell.Repositories.FirstOrDefault(item => item.WorkingTree == workingTree);
        if (repository is null || !await workingTree.CommitForPushAsync())
        {
            return;
        }

        try
        {
            await repository.RefreshAsync();
            await window.ShowPushForRepositoryAsync(repository);
        }
        catch (System.Exception ex)
        {
            repository.AccessStatus = ex.Message;
        }
    }
}
