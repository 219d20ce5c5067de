using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using AgentOfGitra.ViewModels;
using AgentOfGitra.Views;

namespace AgentOfGitra.Tests;

/// <summary>The History section of the real window over a real repository.</summary>
public sealed class HistoryViewTests
{
    private sealed record HistorySection(MainWindow Window, RepositoryViewModel Repository, HistoryView View, ListBox List)
    {
        public HistoryViewModel History => Repository.History;

        public string[] Subjects => List.Items.OfType<CommitGraphRowViewModel>().Select(row => row.Subject).ToArray();

        public CommitGraphRowViewModel Row(string subject) => History.GraphRows.First(row => row.Subject == subject);

        public async Task SelectAsync(params string[] subjects)
        {
            List.SelectedItems!.Clear();
            foreach (var subject in subjects) List.SelectedItems.Add(Row(subject));
            await Ui.UntilAsync(() => History.SelectedCommitHashes.Count == subjects.Length);
        }

        public void Choose(string header) =>
            List.ContextMenu!.Items.OfType<MenuItem>().First(item => item.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        /// <summary>Waits for the refresh that follows an operation.</summary>
        public Task SettledAsync(Func<bool> condition) => Ui.UntilAsync(() => !History.IsLoading && !Repository.IsRefreshing && condition());
    }

    private static async Task<HistorySection> OpenAsync(TestRepository repository)
    {
        Ui.UseSettings(repository.Path);
        var window = await Ui.OpenAsync();
        var selected = window.ViewModel().SelectedRepository!;
        window.All<ListBox>().First(list => list.Items.OfType<ListBoxItem>().Any(item => item.Content as string == "History")).SelectedIndex = 1;
        await Ui.UntilAsync(() => window.All<HistoryView>().Any(view => view.IsEffectivelyVisible));
        var view = window.All<HistoryView>().Single();
        var list = view.All<ListBox>().First(list => ReferenceEquals(list.ItemsSource, selected.History.GraphRows));
        await Ui.UntilAsync(() => list.ItemCount > 0 && !selected.History.IsLoading);
        return new HistorySection(window, selected, view, list);
    }

    private static TestRepository Repository()
    {
        var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Git("checkout", "-q", "-b", "side");
        repository.Commit("side.txt", "side\n", "side work");
        repository.Git("checkout", "-q", "main");
        repository.Commit("b.txt", "two\n", "Fix the parser");
        repository.Commit("c.txt", "three\n", "third");
        return repository;
    }

    [AvaloniaFact]
    public async Task The_list_shows_the_graph_and_is_narrowed_by_search_and_widened_by_all_branches()
    {
        using var repository = Repository();
        var section = await OpenAsync(repository);

        Assert.Equal(["third", "Fix the parser", "side work", "first"], section.Subjects);
        Assert.NotEmpty(section.View.All<CommitGraphCanvas>());
        section.View.All<TextBox>().First(box => box.Watermark == "Search commits, authors, hashes...").Text = "parser";
        section.View.Button("Search").Press();
        await section.SettledAsync(() => section.Subjects.Length == 1);
        Assert.Equal(["Fix the parser"], section.Subjects);
        section.View.Button("Clear").Press();
        await section.SettledAsync(() => section.Subjects.Length == 4);
        section.View.All<CheckBox>().First(box => box.Content as string == "All branches").IsChecked = false;
        await section.SettledAsync(() => section.Subjects.Length == 3);
        Assert.DoesNotContain("side work", section.Subjects);
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Selecting_a_commit_shows_its_files_and_a_file_diff()
    {
        using var repository = Repository();
        repository.Git("merge", "-q", "--no-ff", "--no-edit", "side");
        var section = await OpenAsync(repository);

        await section.SelectAsync("Fix the parser");
        var detail = section.View.All<CommitDetailView>().Single();
        var files = detail.All<ListBox>().First(list => ReferenceEquals(list.ItemsSource, section.History.CommitDetail.Files));
        await Ui.UntilAsync(() => files.ItemCount == 1);
        files.SelectedIndex = 0;

        await Ui.UntilAsync(() => section.History.CommitDetail.ChangesText.Contains("+two"));
        Assert.Equal(section.Row("Fix the parser").Hash, section.History.CommitDetail.FullHash);

        // A merge lists only its changes against the first parent.
        await section.SelectAsync("Merge branch 'side'");
        await Ui.UntilAsync(() => section.History.CommitDetail.FullHash == section.Row("Merge branch 'side'").Hash && files.ItemCount > 0);
        Assert.Equal(["side.txt"], section.History.CommitDetail.Files.Select(file => file.Path));
        files.SelectedIndex = 0;
        await Ui.UntilAsync(() => section.History.CommitDetail.ChangesText.Contains("+side"));
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Create_a_tag_cherry_pick_from_another_branch_and_reset_mixed()
    {
        using var repository = Repository();
        var section = await OpenAsync(repository);
        var actions = section.View.All<Expander>().Single();
        actions.IsExpanded = true;

        await section.SelectAsync("first");
        section.Choose("Create tag…");
        var tag = await section.Window.DialogAsync("Create tag");
        tag.All<TextBox>().Single().Text = "v1.0";
        tag.Button("Create").Press();
        await section.SettledAsync(() => repository.Git("tag").Trim() == "v1.0");

        await section.SelectAsync("side work");
        section.View.Button("Cherry-pick").Press();
        await section.SettledAsync(() => section.History.CherryPickPrompt.Length > 0);
        section.View.Button("Confirm Cherry-pick").Press();
        await section.SettledAsync(() => section.Subjects[0] == "side work" && section.History.GraphRows.Count == 5);
        Assert.Equal("side\n", repository.Read("side.txt"));

        await section.SelectAsync("third");
        section.View.All<ComboBox>().First(box => ReferenceEquals(box.ItemsSource, section.History.ResetModes)).SelectedIndex = 1;
        section.View.Button("Undo through commit").Press();
        await section.SettledAsync(() => section.History.ResetPrompt.Length > 0);
        section.View.Button("Confirm undo").Press();
        await section.SettledAsync(() => section.Subjects.Contains("third") == false);
        Assert.Equal("Fix the parser", repository.Git("log", "-1", "--format=%s").Trim());
        Assert.Contains("c.txt", repository.Git("status", "--porcelain"));
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Combine_edit_delete_and_move_commits()
    {
        using var repository = Repository();
        var section = await OpenAsync(repository);

        await section.SelectAsync("third", "Fix the parser");
        section.Choose("Combine selected commits…");
        var combine = await section.Window.DialogAsync("Combine commits");
        combine.All<TextBox>().Single(box => box.AcceptsReturn).Text = "parser and third";
        combine.Button("Combine").Press();
        await section.SettledAsync(() => section.Subjects.Contains("parser and third"));

        await section.SelectAsync("parser and third");
        section.Choose("Edit commit message…");
        var edit = await section.Window.DialogAsync("Edit commit message");
        edit.All<TextBox>().Single(box => box.AcceptsReturn).Text = "Parser work";
        edit.Button("Save").Press();
        await section.SettledAsync(() => section.Subjects.Contains("Parser work"));

        repository.Commit("d.txt", "four\n", "unwanted");
        repository.Commit("e.txt", "five\n", "to move");
        await section.Repository.RefreshAsync();
        await section.SelectAsync("unwanted");
        section.Choose("Delete commit…");
        (await section.Window.DialogAsync("Delete commit")).Button("Delete").Press();
        await section.SettledAsync(() => !section.Subjects.Contains("unwanted"));

        await section.SelectAsync("to move");
        section.Choose("Move to new branch…");
        var move = await section.Window.DialogAsync("Move to new branch");
        move.All<TextBox>().Single().Text = "moved";
        move.Button("Move").Press();
        await section.SettledAsync(() => repository.Git("log", "-1", "--format=%s").Trim() == "Parser work");
        Assert.Equal("to move", repository.Git("log", "-1", "--format=%s", "moved").Trim());
        Assert.Equal(["Parser work", "first"], repository.Git("log", "--format=%s", "main").Trim().Split('\n'));
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Rebase_through_the_dialog_is_refused_without_acknowledgement_when_published()
    {
        using var bare = TestRepository.Create(bare: true);
        using var seed = bare.Clone();
        seed.Commit("a.txt", "one\n", "first");
        seed.Git("push", "-q", "origin", "main");
        using var repository = bare.Clone();
        repository.Git("checkout", "-q", "-b", "feature");
        repository.Commit("f.txt", "feature\n", "feature work");
        repository.Git("push", "-q", "-u", "origin", "feature");
        repository.Git("checkout", "-q", "main");
        repository.Commit("m.txt", "main\n", "main work");
        repository.Git("checkout", "-q", "feature");
        var section = await OpenAsync(repository);

        await section.SelectAsync("main work");
        section.Choose("Rebase current branch onto this commit…");
        var refused = await section.Window.DialogAsync("Rebase");
        refused.Button("Rebase").Press();
        await section.SettledAsync(() => section.History.OperationIsError);
        Assert.Contains("confirmation", section.History.OperationStatus);

        await section.SelectAsync("main work");
        section.Choose("Rebase current branch onto this commit…");
        var accepted = await section.Window.DialogAsync("Rebase");
        accepted.All<CheckBox>().Single().IsChecked = true;
        accepted.Button("Rebase").Press();
        await section.SettledAsync(() => repository.Git("log", "-1", "--format=%s", "HEAD~1").Trim() == "main work");
        Assert.Equal("Rebase completed successfully.", section.History.OperationStatus);
        section.Window.Close();
    }
}
