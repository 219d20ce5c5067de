/*
 * Checks the status bar's update message end to end. The feed location comes from an environment
 * variable, the window is opened through the shared UI helpers, and each test waits on the status
 * text both after opening and after pressing the check button. One test clears the variable. The
 * other points it at a temp folder whose release files list no assets and makes Velopack treat the
 * process as an installed package, then clears the variable afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using AgentOfGitra.Services;
using Velopack;
using Velopack.Locators;

namespace AgentOfGitra.Tests;

/// <summary>The status bar's update check, on the real Velopack package with a local folder as the feed.</summary>
public sealed class UpdateTests
{
    /// <summary>
    /// The status text is told apart from other text blocks only by its MaxWidth of 360; the first
    /// block with that width wins.
    /// </summary>
    private static TextBlock UpdateStatus(Window window) => window.All<TextBlock>().First(text => text.MaxWidth == 360);

    [AvaloniaFact]
    public async Task Without_a_feed_the_status_bar_says_so_and_the_window_stays_open()
    {
        // Cleared explicitly because environment variables are process-wide and another test may
        // have set it.
        Environment.SetEnvironmentVariable(UpdateCheckService.FeedSetting, null);
        Ui.UseSettings();
        var window = await Ui.OpenAsync();

        // The message is expected to appear without any press, i.e. a check runs while the window
        // opens.
        await Ui.UntilAsync(() => UpdateStatus(window).Text?.Contains("no update feed is set") == true);
        window.Button("Проверить обновления").Press();
        // The button becoming enabled again is taken as the end of the manual check before the
        // text is read.
        await Ui.UntilAsync(() => window.Button("Проверить обновления").IsEnabled);

        Assert.Contains(UpdateCheckService.FeedSetting, UpdateStatus(window).Text);
        Assert.True(window.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_local_feed_without_a_newer_release_reports_the_program_up_to_date()
    {
        var feed = Directory.CreateTempSubdirectory("gitra-feed-").FullName;
        foreach (var channel in new[] { "linux", "win", "osx" })
            File.WriteAllText(Path.Combine(feed, $"releases.{channel}.json"), "{\"Assets\":[]}");
        var packages = Directory.CreateTempSubdirectory("gitra-packages-").FullName;
        // Velopack's own test locator makes this process count as an installed Gitra 1.0.0.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("Gitra", "1.0.0", packages, null)).SetArgs([]).Run();
        // Set after Velopack is initialized and before the window opens, which is when the first
        // check runs.
        Environment.SetEnvironmentVariable(UpdateCheckService.FeedSetting, feed);
        try
        {
            Ui.UseSettings();
            var window = await Ui.OpenAsync();

            await Ui.UntilAsync(() => UpdateStatus(window).Text == "Gitra 1.0.0 is up to date.");
            window.Button("Проверить обновления").Press();
            await Ui.UntilAsync(() => window.Button("Проверить обновления").IsEnabled);
            Assert.Equal("Gitra 1.0.0 is up to date.", UpdateStatus(window).Text);
            window.Close();
        }
        finally
        {
            // Cleared in finally so a failing assertion does not leave the feed set for later
            // tests.
            Environment.SetEnvironmentVariable(UpdateCheckService.FeedSetting, null);
        }
    }
}
