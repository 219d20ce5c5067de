/*
 * Adds modal dialogs to the main window for editing global ignore rules and for pushing or
 * publishing a repository's branch. Ignore rules are loaded through the view model's ignore
 * manager, edited in a text box and saved inside the Save handler, so a failed save leaves the
 * dialog open with its error. ShowBranchDialog builds a confirm/cancel window around controls the
 * caller supplies and reports whether confirm was pressed. The push flow calls it for a branch
 * with an upstream or to publish one without. Both flows cancel on _lifetimeCts, ignore
 * cancellation only when that token fired, and show other failures as status text.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AgentOfGitra.Models;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every item gets a TextBlock bound to the same propertyPath, with overflow cut at a character
    /// and ended by an ellipsis; both factory arguments are ignored.
    /// </summary>
    private static Avalonia.Controls.Templates.FuncDataTemplate<object> CreateTrimmedTextTemplate(string propertyPath) =>
        new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding(propertyPath),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        });

    /// <summary>
    /// The factory runs on each use, so every items control gets its own horizontal StackPanel
    /// rather than sharing one.
    /// </summary>
    private static readonly Avalonia.Controls.Templates.FuncTemplate<Panel?> HorizontalItemsPanel =
        new(() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal });

    /// <summary>
    /// As an async void handler it cannot pass exceptions to its caller, so every failure after the
    /// early returns is caught here and shown in StatusMessage.
    /// </summary>
    private async void OpenGlobalIgnoreRules(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        var manager = viewModel.IgnoreManager;
        // Without a manager the click silently does nothing.
        if (manager is null)
            return;

        try
        {
            // Loading stops if the window's lifetime token is cancelled; a null result means no
            // settings exist yet, and the dialog is not shown.
            var settings = await manager.LoadAsync(_lifetimeCts.Token);
            if (settings is null)
            {
                viewModel.StatusMessage = "Ignore settings are not initialized.";
                return;
            }

            var dialog = new Window
            {
                Title = "Global ignore rules",
                Width = 620,
                Height = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brush.Parse("#080E0D")
            };

            var rules = new TextBox
            {
                Text = settings.Rules,
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
                FontFamily = Avalonia.Media.FontFamily.Parse("Consolas")
            };
            var error = new TextBlock { Foreground = Avalonia.Media.Brush.Parse("#FF8F80"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // The instructions TextBlock keeps the default row 0, so rules, error and buttons fill
            // rows 1 to 3 of "Auto,*,Auto,Auto" and the rules box takes all spare height.
            Grid.SetRow(rules, 1);
            Grid.SetRow(error, 2);

            var cancel = new Button { Content = "Cancel" };
            var save = new Button { Content = "Save" };

            cancel.Click += (_, _) => dialog.Close(false);
            // Saving runs synchronously in the click, so an exception keeps the dialog open, shows
            // the message in the error row, and lets the user retry or cancel.
            save.Click += (_, _) =>
            {
                try
                {
                    // A null Text becomes an empty string, so clearing the box saves an empty rule
                    // set.
                    manager.Save(new GlobalIgnoreSettings(rules.Text ?? "", true));
                    dialog.Close(true);
                }
                catch (Exception exception)
                {
                    error.Text = exception.Message;
                }
            };

            var buttons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 8
            };
            Grid.SetRow(buttons, 3);
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);

            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                Margin = new Avalonia.Thickness(18),
                RowSpacing = 10
            };
            content.Children.Add(new TextBlock
            {
                Text = "One Git ignore pattern per line. These rules apply only to Git commands started by Gitra. Existing Git ignore files remain in effect.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            content.Children.Add(rules);
            content.Children.Add(error);
            content.Children.Add(buttons);
            dialog.Content = content;

            // Only a successful Save closes with true; Cancel or closing the window without a
            // result gives false and nothing else happens.
            if (await dialog.ShowDialog<bool>(this))
            {
                viewModel.StatusMessage = "Global ignore rules saved.";
                // The refresh runs only when a repository is selected, so it reflects the new
                // rules.
                if (viewModel.SelectedRepository is not null)
                    await viewModel.RefreshSelectedCommand.ExecuteAsync(null);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            viewModel.StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Controls are stacked in the given order with the buttons last. The first TextBox in content,
    /// if there is one, gates confirm: for "  " IsNullOrWhiteSpace is true and confirm stays
    /// disabled; for "main" it is enabled. Enter triggers confirm, and the box gets focus when the
    /// window opens. content is enumerated twice, so it must yield the same controls each time.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> ShowBranchDialog(string title, System.Collections.Generic.IEnumerable<Control> content, string confirmText)
    {
        var dialog = new Window { Title = title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Avalonia.Media.Brush.Parse("#080E0D") };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 12 };
        foreach (var control in content)
            panel.Children.Add(control);
        var cancel = new Button { Content = "Cancel" };
        var confirm = new Button { Content = confirmText };
        var input = content.OfType<TextBox>().FirstOrDefault();
        if (input is not null)
        {
            confirm.IsDefault = true;
            confirm.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
            input.TextChanged += (_, _) => confirm.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
            dialog.Opened += (_, _) => input.Focus();
        }
        cancel.Click += (_, _) => dialog.Close(false);
        // Confirm is the only path that returns true.
        confirm.Click += (_, _) => dialog.Close(true);
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// _branchDialogOpen stays true from here until the finally block, whether the push succeeds,
    /// fails or is cancelled.
    /// </summary>
    internal async System.Threading.Tasks.Task ShowPushForRepositoryAsync(RepositoryViewModel repository)
    {
        if (!repository.CanPush)
            return;

        _branchDialogOpen = true;
        try
        {
            // Branch and upstream are read once before any await, so the dialog and the push use
            // the same values.
            var branch = repository.BranchName;
            var upstream = repository.Upstream;
            if (upstream is not null)
            {
                ForcePushPreview? preview = null;
                string? previewError = null;
                // A failed preview does not stop the push: lifetime cancellation is rethrown to
                // the outer handler, and other errors are kept so the dialog still opens with
                // force push disabled and the reason shown.
                try { preview = await repository.GetForcePushPreviewAsync(branch, _lifetimeCts.Token); }
                catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested) { throw; }
                catch (Exception exception) { previewError = exception.Message; }

                var warning = new TextBlock { Text = "Force push replaces remote history. It will be rejected if the remote branch changed since the locally known commit.", Foreground = Avalonia.Media.Brush.Parse("#E3B341"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
                // Force push can only be chosen when a preview was obtained, because that preview
                // is what gets passed to the push.
                var force = new CheckBox { Content = "Force push (with lease)", IsEnabled = preview is not null };
                var tags = new CheckBox { Content = "Push all local tags" };
                force.IsCheckedChanged += (_, _) => warning.IsVisible = force.IsChecked == true;
                var content = new System.Collections.Generic.List<Control> { new TextBlock { Text = $"Repository: {repository.Name}\nPush '{branch}' (upstream: {upstream}).", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, force, warning, tags };
                if (previewError is not null)
                    content.Add(new TextBlock { Text = "Force push unavailable: " + previewError, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                if (await ShowBranchDialog("Push", content, "Push"))
                    await repository.PushWithOptionsAsync(branch, upstream, force.IsChecked == true ? preview : null, _lifetimeCts.Token, tags.IsChecked == true);
                return;
            }

            // With no upstream the branch must be published, which first needs a remote to choose.
            var remotes = await repository.GetRemotesAsync(_lifetimeCts.Token);
            if (remotes.Count == 0)
            {
                repository.AccessStatus = "No remote configured. Add a remote before publishing this branch.";
                return;
            }

            // The first remote is preselected, so a remote is chosen unless the user clears it.
            var combo = new ComboBox { ItemsSource = remotes, SelectedIndex = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            var publishPrompt = new TextBlock { Text = $"Repository: {repository.Name}\nPublish '{branch}' and set its upstream:", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // This box stays disabled; in this path only the tags choice is passed on.
            var publishForce = new CheckBox { Content = "Force push (available after upstream is set)", IsEnabled = false };
            var publishTags = new CheckBox { Content = "Push all local tags" };
            // Publishing also requires the selected item to be a string; otherwise confirming does
            // nothing.
            if (await ShowBranchDialog("Push", new Control[] { publishPrompt, combo, publishForce, publishTags }, "Publish") && combo.SelectedItem is string remote)
                await repository.PublishBranchAsync(branch, remote, _lifetimeCts.Token, publishTags.IsChecked == true);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Push errors go to the repository's AccessStatus rather than to the window's status
            // message.
            repository.AccessStatus = exception.Message;
        }
        finally
        {
            _branchDialogOpen = false;
        }
    }
}
