/*
 * Hosts the real application on Avalonia's headless platform for the UI tests and gives them
 * helpers to find and drive controls. Settings are prepared first by pointing the config variable
 * at a fresh folder, so the window built afterwards loads only the repositories written there.
 * Waiting works by polling a condition while pumping the UI dispatcher, and the open and dialog
 * helpers build on that. Tests run one at a time because they share process-wide environment
 * variables and one application instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AgentOfGitra.Models;
using AgentOfGitra.ViewModels;
using AgentOfGitra.Views;

[assembly: AvaloniaTestApplication(typeof(AgentOfGitra.Tests.Ui))]
// One application for the run: a git command that ends between two tests must not meet a reset dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentOfGitra.Tests;

/// <summary>Drives the real window as <see cref="App"/> builds it, on Avalonia.Headless, with its settings in a temp folder.</summary>
internal static class Ui
{
    /// <summary>
    /// Named in the assembly attribute above, so the headless test framework uses it to build the
    /// app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Gives the program a fresh settings folder holding the given repositories, all in one workspace.</summary>
    public static string UseSettings(params string[] repositories)
    {
        var config = Directory.CreateTempSubdirectory("gitra-config-").FullName;
        // Overrides the value from the module initializer, and stays in effect process-wide until
        // another test calls this again.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var folder = Path.Combine(config, "Gitra");
        Directory.CreateDirectory(folder);
        // Writes only lowercase path and name; e.g. "/tmp/gitra-repo-x" becomes
        // {"path":"/tmp/gitra-repo-x","name":"gitra-repo-x"}. With no arguments an empty JSON
        // array is written.
        File.WriteAllText(Path.Combine(folder, "repositories.json"), System.Text.Json.JsonSerializer.Serialize(
            repositories.Select(path => new { path, name = Path.GetFileName(path) })));
        return folder;
    }

    public static async Task<MainWindow> OpenAsync()
    {
        var window = App.CreateMainWindow();
        window.Show();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        // Tests start only once a workspace exists, the main view model is idle and every
        // repository has finished loading and its tab work.
        await UntilAsync(() => viewModel.Workspaces.Count > 0 && !viewModel.IsBusy &&
                               viewModel.Repositories.All(repository => !repository.IsLoading && !repository.TabIsBusy));
        return window;
    }

    public static MainWindowViewModel ViewModel(this Window window) => (MainWindowViewModel)window.DataContext!;

    public static async Task UntilAsync(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) Assert.Fail("The condition was not met in time.");
            // Runs queued dispatcher work each round, so updates posted to the UI thread are
            // applied before the condition is checked again.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // One more pump after success flushes work queued by the final change before the caller
        // inspects controls.
        Dispatcher.UIThread.RunJobs();
    }

    public static IEnumerable<T> All<T>(this Visual root) where T : Visual => root.GetVisualDescendants().OfType<T>();

    public static Button Button(this Visual root, string text) =>
        root.All<Button>().First(button => button.IsEffectivelyVisible && (button.Content as string == text || ToolTip.GetTip(button) as string == text));

    public static void Press(this Button button)
    {
        // Executing the command directly skips the button's enabled state, which is why tests wait
        // for IsEnabled or IsEffectivelyEnabled themselves; buttons without a command get a raised
        // Click event instead.
        if (button.Command is { } command) command.Execute(button.CommandParameter);
        else button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>Waits for the window that the owner opened last, e.g. a dialog.</summary>
    public static async Task<Window> DialogAsync(this Window owner, string title)
    {
        await UntilAsync(() => owner.OwnedWindows.Any(window => window.Title == title && window.IsVisible));
        // If several visible windows share the title, Last takes the one added to OwnedWindows
        // most recently.
        var dialog = owner.OwnedWindows.Last(window => window.Title == title && window.IsVisible);
        // Waiting for at least one button ensures the dialog's content is in the visual tree
        // before the caller searches it.
        await UntilAsync(() => dialog.All<Button>().Any());
        return dialog;
    }

    public static async Task ClosedAsync(this Window dialog) => await UntilAsync(() => !dialog.IsVisible);
}
