/*
 * Tests the settings stores through their files. Each test writes with one store instance and
 * reads back with a fresh one, so only what reached disk counts. The registry test checks three
 * things: repository entries and access profiles survive a round trip, reassigning a repository's
 * profile replaces the old assignment, and removing a profile drops the settings that pointed at
 * it. The ignore test routes status through a git runner that applies global ignore rules. The
 * window test checks that out-of-range sizes load as null.
 */
using AgentOfGitra.Models;
using AgentOfGitra.Services;

namespace AgentOfGitra.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// Each call makes its own temp folder, so tests never share or overwrite a settings file even
    /// when they use the same name.
    /// </summary>
    private static string NewFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("gitra-settings-").FullName, name);

    [Fact]
    public async Task Registries_round_trip_repositories_profiles_and_the_profile_of_a_repository()
    {
        var repositoriesFile = NewFile("repositories.json");
        var profilesFile = NewFile("access-profiles.json");
        RepositoryEntry[] entries = [new("/repos/one", "one", IsFavorite: true, Tags: ["work"]), new("/repos/two", "two")];
        var key = new AccessProfile("key", "Deploy key", AccessProfileType.SshKey, "/keys/id_ed25519");
        var registry = new AccessProfileRegistry(profilesFile);
        // Loaded from a file that does not exist yet; this in-memory store is the state that every
        // later profile call changes and writes back.
        var store = await registry.LoadAsync();

        await new RepositoryRegistry(repositoriesFile).SaveAsync(entries);
        await registry.SaveProfileAsync(store, key);
        await registry.SaveProfileAsync(store, new AccessProfile("other", "Other", AccessProfileType.SshKey, "/keys/other"));
        // "/repos/one" gets "other" and then "key", and "/repos/two" gets "other". After "other"
        // is removed, exactly one setting ("/repos/one", "key") is expected. So the second
        // assignment replaced the first instead of adding a row, and "/repos/two" lost its setting
        // along with its profile.
        await registry.AssignRepositoryProfileAsync(store, "/repos/one", "other");
        await registry.AssignRepositoryProfileAsync(store, "/repos/one", "key");
        await registry.AssignRepositoryProfileAsync(store, "/repos/two", "other");
        await registry.RemoveProfileAsync(store, "other");
        var loadedEntries = await new RepositoryRegistry(repositoriesFile).LoadAsync();
        var loaded = await new AccessProfileRegistry(profilesFile).LoadAsync();

        // Only path and favorite flag are compared here, because record equality compares
        // collection members such as Tags by reference; the tags are checked by content just
        // below.
        Assert.Equal(entries.Select(entry => (entry.Path, entry.IsFavorite)), loadedEntries.Select(entry => (entry.Path, entry.IsFavorite)));
        Assert.Equal(["work"], loadedEntries[0].Tags!);
        Assert.Equal(key, Assert.Single(loaded.Profiles));
        Assert.Equal(new RepositoryAccessSetting("/repos/one", "key"), Assert.Single(loaded.RepositorySettings));
        // A missing file is expected to load as an empty list rather than throw.
        Assert.Empty(await new RepositoryRegistry(NewFile("missing.json")).LoadAsync());
    }

    [Fact]
    public async Task A_global_ignore_rule_keeps_a_matching_file_out_of_status_through_the_runner()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("build.tmp", "x\n");
        repository.Write("keep.txt", "y\n");
        var ignoreRegistry = new GlobalIgnoreRegistry(NewFile("global-ignore.json"));
        var manager = new GlobalIgnoreManager(ignoreRegistry);
        // The provider reads the same registry the manager writes to, so a rule saved through the
        // manager changes the next status call without rebuilding the workspace.
        var workspace = RepositoryServiceComposition.CreateWorkspace(
            new GitCliRunner(new GlobalIgnoreProvider(ignoreRegistry, new GitCliRunner())));

        Assert.Null(await manager.InitializeAsync());
        var before = await workspace.GetSnapshotAsync(repository.Path);
        await manager.SaveAsync("*.tmp\n");
        var after = await workspace.GetSnapshotAsync(repository.Path);

        Assert.Contains(before.ChangedFiles, file => file.Path == "build.tmp");
        Assert.Equal(["keep.txt"], after.ChangedFiles.Select(file => file.Path));
        Assert.Equal("*.tmp\n", (await manager.LoadAsync())!.Rules);
        // Requires the ignore-tmp folder under the system temp path to exist and hold no files
        // once status has run with the rule in place.
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "Gitra", "ignore-tmp")));
    }

    [Fact]
    public async Task Window_preferences_outside_the_accepted_range_are_refused_on_load()
    {
        var file = NewFile("window.json");
        var store = new WindowPreferencesStore(file);

        // 1200x800 is saved and read back unchanged, while a width of 300 makes Load return null:
        // the file is refused, not clamped.
        await store.SaveAsync(new WindowPreferences(1200, 800, true));
        var kept = store.Load();
        await store.SaveAsync(new WindowPreferences(300, 800, false));

        Assert.Equal(new WindowPreferences(1200, 800, true), kept);
        Assert.Null(store.Load());
    }
}
