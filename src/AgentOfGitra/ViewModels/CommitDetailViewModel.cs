/*
 * Shows the details of a chosen commit graph row. Header fields are copied from the row at once,
 * the changed files are fetched in the background through the workspace service, and picking a
 * file fetches its diff. Each LoadCommit call cancels the previous load and creates a fresh
 * cancellation source, whose token the file and diff requests for that commit share. Results that
 * arrive after the selection has moved on are dropped by comparing the requested hash or file with
 * the current one.
 */
using System.Collections.ObjectModel;
using AgentOfGitra.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentOfGitra.ViewModels;

public sealed partial class CommitDetailViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Raised with a parent's full hash by NavigateToParentCommand; the subscriber does the actual
    /// navigation.
    /// </summary>
    public event Action<string>? NavigateToHash;

    [RelayCommand]
    private void NavigateToParent(string fullHash) => NavigateToHash?.Invoke(fullHash);

    public bool HasParents => ParentHashes.Count > 0;
    public bool HasBody => !string.IsNullOrWhiteSpace(Body);
    public bool HasSelectedFile => SelectedFile != null;
    public string FilesSummary => Files.Count switch
    {
        0 => string.Empty,
        1 => "1 file changed",
        _ => $"{Files.Count} files changed",
    };

    [ObservableProperty] private int selectedTabIndex;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedFile))]
    private CommitFileViewModel? selectedFile;

    [ObservableProperty] private string authorName = string.Empty;
    [ObservableProperty] private string authorDate = string.Empty;
    [ObservableProperty] private string fullHash = string.Empty;
    [ObservableProperty] private string subject = string.Empty;
    [ObservableProperty] private string body = string.Empty;
    [ObservableProperty] private string changesText = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    public ObservableCollection<ParentHashViewModel> ParentHashes { get; } = new();
    public ObservableCollection<CommitFileViewModel> Files { get; } = new();

    private readonly RepositoryWorkspaceService _workspace;
    private readonly string _repositoryPath;

    private CancellationTokenSource? _loadCts;
    private string _currentHash = string.Empty;

    public CommitDetailViewModel(string repositoryPath, RepositoryWorkspaceService workspace)
    {
        _repositoryPath = repositoryPath;
        _workspace = workspace;
    }

    public void LoadCommit(CommitGraphRowViewModel? row)
    {
        // Cancelling the old token stops any file or diff request for the previous commit before
        // the row's fields are replaced.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;

        if (row == null)
        {
            IsVisible = false;
            ClearFields();
            return;
        }

        IsVisible = true;
        _currentHash = row.Hash;
        AuthorName = row.AuthorName;
        AuthorDate = row.AuthorDateLong;
        FullHash = row.Hash;
        Subject = row.Subject;
        Body = row.Body;
        // Body has no NotifyPropertyChangedFor for HasBody, so this notification is raised here.
        OnPropertyChanged(nameof(HasBody));

        ParentHashes.Clear();
        foreach (var hash in row.ParentHashes)
            ParentHashes.Add(new ParentHashViewModel(hash, hash.Length >= 7 ? hash[..7] : hash));
        OnPropertyChanged(nameof(HasParents));

        Files.Clear();
        OnPropertyChanged(nameof(FilesSummary));
        SelectedFile = null;
        ChangesText = string.Empty;
        StatusMessage = string.Empty;

        _loadCts = new CancellationTokenSource();
        // This call is not awaited; the async void method catches its own errors and reports them
        // through StatusMessage.
        LoadFilesObservedAsync(row.Hash, _loadCts.Token);
    }

    private async void LoadFilesObservedAsync(string hash, CancellationToken ct)
    {
        try
        {
            IsLoading = true;

            var files = await _workspace.GetCommitFilesAsync(_repositoryPath, hash, ct);
            // If a different commit is chosen during the await, _currentHash changes, so these
            // stale results are discarded.
            if (_currentHash != hash) return;

            Files.Clear();
            foreach (var file in files)
                Files.Add(new CommitFileViewModel(file));

            OnPropertyChanged(nameof(FilesSummary));
            // Selecting the first file starts its diff load through OnSelectedFileChanged.
            SelectedFile = Files.FirstOrDefault();
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            return;
        }
        finally
        {
            // A cancelled load leaves IsLoading alone, because its finally can run after a newer
            // load has set the flag.
            if (!ct.IsCancellationRequested) IsLoading = false;
        }
    }

    private async void LoadDiffObservedAsync(CommitFileViewModel file, string hash)
    {
        if (_loadCts == null) return;
        try
        {
            // Uses the current commit's token, so the next LoadCommit or Dispose cancels this
            // request.
            var diff = await _workspace.GetCommitDiffAsync(_repositoryPath, hash, file.Path, _loadCts.Token);
            // The diff is shown only if the user has not since picked another file, whose own
            // request sets ChangesText.
            if (SelectedFile == file)
                ChangesText = diff;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (SelectedFile == file)
                ChangesText = ex.Message;
        }
    }

    partial void OnSelectedFileChanged(CommitFileViewModel? value)
    {
        if (value == null || string.IsNullOrEmpty(_currentHash)) return;
        LoadDiffObservedAsync(value, _currentHash);
    }

    private void ClearFields()
    {
        // The empty hash makes pending file results fail their hash check and makes
        // OnSelectedFileChanged skip diff loading.
        _currentHash = string.Empty;
        AuthorName = string.Empty;
        AuthorDate = string.Empty;
        FullHash = string.Empty;
        Subject = string.Empty;
        Body = string.Empty;
        OnPropertyChanged(nameof(HasBody));
        ParentHashes.Clear();
        OnPropertyChanged(nameof(HasParents));
        Files.Clear();
        OnPropertyChanged(nameof(FilesSummary));
        SelectedFile = null;
        ChangesText = string.Empty;
        StatusMessage = string.Empty;
    }

    public void Dispose()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }
}
