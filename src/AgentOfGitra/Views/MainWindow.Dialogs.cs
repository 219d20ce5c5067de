/*
 * Builds the main window's modal dialogs in code: editing a remote, cloning a repository, a
 * generic text prompt and the global ignore rules, plus helpers that wire a force warning and
 * branch-name suggestions. Each dialog creates its controls, attaches handlers that share local
 * flags and a cancellation source, then awaits ShowDialog. While a long operation runs, a busy or
 * running flag makes Cancel and the window's close button request cancellation instead of closing.
 * Failures are shown as text inside the dialog rather than thrown to the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns when the dialog closes; the remote is changed only through EditRemoteAsync, and the
    /// caller gets no result either way.
    /// </summary>
    private async Task ShowRemoteEditDialogAsync(RepositoryViewModel repository, RemoteInfo remote)
    {
      string oldName = remote.Name;
      // Shared by BeginAsync, the Cancel handler and the Closing handler, so all three agree on
      // whether an operation is in flight.
      bool busy = false;
      var cancellation = new CancellationTokenSource();
      var profiles = new ComboBox { ItemsSource = repository.AccessProfiles, ItemTemplate = new FuncDataTemplate<AccessProfile>((item, _) => new TextBlock { Text = item?.Name }) };
      // Only remotes named origin or upstream take their profile from the repository, and the box
      // is then locked so that profile cannot be swapped.
      var account = (oldName == "origin" || oldName == "upstream") ? repository.ProfileForRemote(oldName) : null;
      if (account != null)
      {
        profiles.IsEnabled = false;
        profiles.SelectedItem = account;
      }
      else
      {
        // Otherwise the remote's own profile id is used, falling back to the repository default;
        // if no profile has that id, SelectedItem stays null and both buttons do nothing.
        var selectedId = remote.AccessProfileId ?? repository.ProfileForRemote(null)?.Id;
        profiles.SelectedItem = repository.AccessProfiles.FirstOrDefault(x => x.Id == selectedId);
      }
      var name = new TextBox { Text = remote.Name };
      var url = new TextBox { Text = remote.Url };
      var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#91A9A0") };
      var panel = new StackPanel { Spacing = 12 };
      panel.Children.Add(new TextBlock { Text = account != null ? "Managed by access settings" : "Access profile", FontWeight = FontWeight.SemiBold });
      if (account != null)
      {
        panel.Children.Add(new Border {
          Background = Brush.Parse("#243237"), BorderBrush = Brush.Parse("#35505A"), BorderThickness = new Thickness(1),
          CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
          Child = new TextBlock { Text = $"This remote is managed by {account.Name} and uses {account.Name}. Its public non-secret configuration and private credentials are the same values shown in the repository menu and access settings.", TextWrapping = TextWrapping.Wrap }
        });
      }
      panel.Children.Add(profiles);
      panel.Children.Add(new TextBlock { Text = "Name" });
      panel.Children.Add(name);
      panel.Children.Add(new TextBlock { Text = "URL" });
      panel.Children.Add(url);
      panel.Children.Add(status);
      var cancel = new Button { Content = "Cancel" };
      var test = new Button { Content = "Test connection" };
      var save = new Button { Content = "Save", Classes = { "primary" } };
      var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
      footer.Children.Add(cancel);
      footer.Children.Add(test);
      footer.Children.Add(save);
      var dialog = new Window {
        Title = "Edit Remote", Width = 620, SizeToContent = SizeToContent.Height,
        CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = Brush.Parse("#1C282D"), Content = new Border { Padding = new Thickness(22), Child = new StackPanel {
      Spacing = 16, Children = { new TextBlock { Text = "Edit remote", FontSize = 28, FontWeight = FontWeight.Bold }, panel, footer }}}
      };
    // Shared by Test and Save; testing only checks the URL with the chosen profile, while saving
    // renames or repoints the remote from oldName.
    async Task BeginAsync(bool testing)
    {
      // Drops the request if one is already running or no profile is selected.
      if (busy || profiles.SelectedItem is not AccessProfile profile) return;
      busy = true; save.IsEnabled = test.IsEnabled = false; name.IsEnabled = url.IsEnabled = profiles.IsEnabled = false;
      status.Foreground = Brush.Parse("#91A9A0"); status.Text = testing ? "Testing connection…" : "Saving…";
      try
      {
        if (testing)
        {
          await repository.TestRemoteConnectionAsync((url.Text ?? "").Trim(), profile, cancellation.Token);
          status.Foreground = Brush.Parse("#A8D975");
          status.Text = "Connection successful.";
          // The finally block still runs after this return, so the inputs come back enabled for
          // further edits.
          return;
        }
        await repository.EditRemoteAsync(oldName, (name.Text ?? "").Trim(), (url.Text ?? "").Trim(), profile, cancellation.Token);
        // Cleared before Close so the Closing handler does not treat the close as happening during
        // an operation and cancel it.
        busy = false;
        dialog.Close();
      }
      catch (OperationCanceledException)
      {
        status.Foreground = Brush.Parse("#FFB86C");
        status.Text = "Operation canceled. Close this dialog to try again.";
      }
      catch (Exception ex) { status.Foreground = Brush.Parse("#FF8F80"); status.Text = ex.Message; }
      finally
      {
        busy = false;
        // Once cancellation is requested, the source stays cancelled, so Save and Test remain
        // disabled for the rest of this dialog's life; hence the "close to try again" text.
        save.IsEnabled = test.IsEnabled = !cancellation.IsCancellationRequested;
        name.IsEnabled = url.IsEnabled = true;
        // Restores the lock on managed origin/upstream remotes.
        profiles.IsEnabled = account == null;
      }
    }
    // While busy, the first click only signals the token; the dialog closes on a later click once
    // the operation has ended.
    cancel.Click += (_, _) => { if (busy) { cancellation.Cancel(); return; } dialog.Close(); };
    test.Click += async (_, _) => await BeginAsync(true);
    save.Click += async (_, _) => await BeginAsync(false);
    // Blocks closing with the title bar while busy and asks the operation to stop instead.
    dialog.Closing += (_, args) => { if (busy) { args.Cancel = true; cancellation.Cancel(); } };
    await dialog.ShowDialog(this);
    // Disposed only after the dialog has closed.
    cancellation.Dispose();
  }

    private static void AttachForceWarning(CheckBox force, TextBlock warning)
    {
      // IsChecked is nullable, so the indeterminate state hides the warning like unchecked.
      force.IsCheckedChanged += (_, _) => warning.IsVisible = force.IsChecked.GetValueOrDefault();
    }

    /// <summary>
    /// Shows up to six suggestion buttons under the input as the user types, and lets Tab accept
    /// the first one.
    /// </summary>
    private static void AttachBranchNameSuggestions(TextBox input, StackPanel panel, BranchListViewModel branches)
    {
      // Holds the suggestions last rendered, so the Tab handler accepts exactly what is on screen.
      IReadOnlyList<string> current = Array.Empty<string>();
      void Apply(string prefix)
      {
        // Setting Text raises TextChanged, so Refresh runs again for the accepted prefix.
        input.Text = prefix;
        input.CaretIndex = prefix.Length;
        input.Focus();
      }
      void Refresh()
      {
        // The list is rebuilt from scratch on every edit, and the panel is hidden when there are
        // no matches.
        current = branches.GetBranchNameSuggestions(input.Text).Take(6).ToArray();
        panel.Children.Clear();
        panel.IsVisible = current.Count > 0;
        foreach (var prefix in current)
        {
          var button = new Button { Content = prefix, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 3) };
          button.Click += (_, _) => Apply(prefix);
          panel.Children.Add(button);
        }
      }
      input.TextChanged += (_, _) => Refresh();
      input.KeyDown += (_, e) =>
      {
        // Tab is taken over only with no modifiers, at least one suggestion, the caret at the end
        // and no selection; otherwise Tab keeps its usual focus movement. For example, typing
        // "fea" with suggestion "feature/" and pressing Tab yields "feature/".
        if (e.Key != Key.Tab || e.KeyModifiers != KeyModifiers.None || current.Count == 0 || input.CaretIndex != (input.Text?.Length ?? 0) || input.SelectionStart != input.SelectionEnd)
          return;
        Apply(current[0]);
        // Marking it handled stops Tab from also moving focus away from the input.
        e.Handled = true;
      };
    }

    /// <summary>
    /// Returns the entered text unchanged, with no trimming, or null when the user cancels or
    /// closes the window.
    /// </summary>
    private async Task<string?> ShowTextPromptAsync(string title, string prompt, string? initialText, string confirmText)
    {
      var input = new TextBox { Text = initialText };
      var cancel = PrimaryButton("Cancel");
      var confirm = PrimaryButton(confirmText, primary: true);
      // Confirm stays disabled while the text is null, empty or whitespace only.
      confirm.IsEnabled = !string.IsNullOrWhiteSpace(initialText);
      var dialog = new Window { Title = title, Width = 520, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1C282D"), Content = new Border { Padding = new Thickness(20), Child = new StackPanel { Spacing = 12, Children = {
        new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, input,
        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, confirm } }
      } } } };
      input.TextChanged += (_, _) => confirm.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
      dialog.Opened += (_, _) => input.Focus();
      cancel.Click += (_, _) => dialog.Close(false);
      confirm.Click += (_, _) => dialog.Close(true);
      // Closing with the title bar passes no result, so ShowDialog yields false and the method
      // returns null.
      return await dialog.ShowDialog<bool>(this) ? input.Text : null;
    }

    /// <summary>
    /// Runs as an async void event handler, so exceptions outside the try blocks have no caller to
    /// reach.
    /// </summary>
    private async void OnCloneRepositoryClicked(object? sender, RoutedEventArgs e)
    {
      if (DataContext is not MainWindowViewModel vm) return;
      bool running = false;
      var cts = new CancellationTokenSource();
      var source = new TextBox { Watermark = "Repository URL" };
      var parent = new TextBox { Watermark = "Destination folder" };
      var browse = PrimaryButton("Browse…");
      var name = new TextBox { Watermark = "Folder name" };
      var profiles = new ComboBox { ItemsSource = vm.CloneProfiles, SelectedItem = vm.CloneProfiles.FirstOrDefault(), ItemTemplate = new FuncDataTemplate<AccessProfile>((item, _) => new TextBlock { Text = item?.Name }) };
      var progress = new ProgressBar { IsIndeterminate = true, IsVisible = false };
      var error = new TextBlock { Foreground = Brush.Parse("#FF8F80"), TextWrapping = TextWrapping.Wrap };
      var cancel = PrimaryButton("Cancel");
      var clone = PrimaryButton("Clone", primary: true);
      var dialog = new Window { Title = "Clone Repository", Width = 620, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1C282D"), Content = new Border { Padding = new Thickness(24), Child = new StackPanel { Spacing = 12, Children = {
        new TextBlock { Text = "Clone repository", FontSize = 28, FontWeight = FontWeight.Bold },
        new TextBlock { Text = "URL" }, source,
        new TextBlock { Text = "Destination" }, new Panel { Children = { parent, new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { browse } } } },
        new TextBlock { Text = "Name" }, name,
        new TextBlock { Text = "Access profile" }, profiles,
        progress, error,
        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, clone } }
      } } } };
      // Closing is refused while a clone runs; the request cancels the token instead.
      dialog.Closing += (_, args) => { if (running) { args.Cancel = true; cts.Cancel(); } };
      cancel.Click += (_, _) =>
      {
        // Disabled after the first cancel request so it is not repeated; the finally block
        // re-enables it.
        if (running) { cts.Cancel(); cancel.IsEnabled = false; return; }
        dialog.Close();
      };
      browse.Click += async (_, _) =>
      {
        try
        {
          // Uses the clone's token, so a cancel from Cancel or close also applies to an open
          // picker.
          var picked = await ShowFolderPickerAsync(dialog, cts.Token);
          if (!string.IsNullOrEmpty(picked)) parent.Text = picked;
        }
        catch (Exception ex) { error.Text = ex.Message; }
      };
      clone.Click += async (_, _) =>
      {
        // With no profile available, clicking Clone does nothing.
        if (profiles.SelectedItem is not AccessProfile profile) return;
        running = true;
        clone.IsEnabled = browse.IsEnabled = source.IsEnabled = parent.IsEnabled = name.IsEnabled = profiles.IsEnabled = false;
        progress.IsVisible = true;
        error.Text = string.Empty;
        // Also marks the view model busy so the main window reflects the clone in progress.
        vm.IsBusy = true;
        try
        {
          var path = await vm.CloneRepositoryAsync(parent.Text ?? "", name.Text ?? "", source.Text ?? "", profile, cts.Token);
          // Cleared before Close so the Closing handler lets the dialog go; discovery and
          // registration then run with the dialog already closed.
          running = false;
          dialog.Close();
          var entry = await DiscoverWithTrustPromptAsync(vm, path);
          // Registration happens only when discovery returns an entry, which can depend on the
          // user's answer to the trust prompt.
          if (entry != null) await vm.RegisterClonedRepositoryAsync(entry, profile);
        }
        catch (OperationCanceledException)
        {
          // A cancel or timeout closes the dialog and reports in the main window, since the
          // destination may hold a partial clone.
          running = false;
          dialog.Close();
          vm.StatusMessage = "Clone canceled or timed out. Check the destination folder before retrying.";
        }
        catch (Exception ex) { error.Text = ex.Message; vm.StatusMessage = ex.Message; }
        finally
        {
          // Re-enables every input so the user can correct the fields and retry after an error.
          running = false;
          vm.IsBusy = false;
          progress.IsVisible = false;
          clone.IsEnabled = browse.IsEnabled = source.IsEnabled = parent.IsEnabled = name.IsEnabled = profiles.IsEnabled = cancel.IsEnabled = true;
        }
      };
      await dialog.ShowDialog(this);
    }

    private async Task ShowGlobalIgnorePreferenceDialogAsync(GlobalIgnoreManager manager)
    {
      // The box starts checked only when rules already exist; an empty rules string reads as
      // disabled.
      var enabled = new CheckBox { Content = "Use the global ignore list", IsChecked = manager.Rules.Length > 0 };
      var rules = new TextBox { AcceptsReturn = true, Text = manager.Rules, MinHeight = 180, MaxHeight = 320, TextWrapping = TextWrapping.NoWrap };
      var error = new TextBlock { Foreground = Brush.Parse("#FF8F80"), TextWrapping = TextWrapping.Wrap };
      var cancel = PrimaryButton("Cancel");
      var save = PrimaryButton("Save", primary: true);
      var dialog = new Window { Title = "Global Ignore Rules", Width = 700, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1C282D"), Content = new Border { Padding = new Thickness(22), Child = new StackPanel { Spacing = 16, Children = {
        new TextBlock { Text = "Global ignore rules", FontSize = 28, FontWeight = FontWeight.Bold }, enabled, rules,
        new TextBlock { Text = "Enter one Git pattern per line. Empty lines are ignored, and # comments follow normal .gitignore behavior.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#91A9A0") }, error,
        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, save } }
      } } } };
      cancel.Click += (_, _) => dialog.Close(false);
      // Unchecking saves an empty string, which turns the global list off; Save is disabled during
      // the write and re-enabled only if it fails. The window's lifetime token is used, so closing
      // this dialog does not cancel the save.
      save.Click += async (_, _) => { save.IsEnabled = false; try { await manager.SaveAsync(enabled.IsChecked == true ? rules.Text ?? string.Empty : string.Empty, _lifetimeCts.Token); dialog.Close(true); } catch (Exception ex) { error.Text = ex.Message; save.IsEnabled = true; } };
      // The true or false result is not used; the manager already holds the outcome of any save.
      await dialog.ShowDialog<bool>(this);
    }
}
