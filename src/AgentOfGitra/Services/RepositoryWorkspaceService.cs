/*
 * Combines fourteen Git operation services behind one object that implements all their interfaces,
 * so a caller can hold a single instance for discovery, working tree, history, branches, remotes,
 * stashes, commit rewriting, cherry-pick, reset, conflict resolution, merge, rebase and commit
 * combining. Each public method forwards its arguments unchanged and in the same order to exactly
 * one held service, and returns that service's task without awaiting it. Because nothing is
 * awaited here, an exception the service throws before returning its task leaves this call
 * directly instead of being stored in a task. Instances come either from fourteen caller-supplied
 * services or from a single Git command runner. In the second case a static factory builds one
 * default set in which several services share the same working-tree, cherry-pick, merge, rebase
 * and combine-preview objects. The services are fixed at construction, and the class keeps no
 * other state.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Every interface member is implemented as an ordinary public method, so one method here would
/// satisfy a member with the same signature on two of these interfaces. A new interface member
/// needs a matching forwarding method, or the class will not compile.
/// </summary>
public sealed class RepositoryWorkspaceService :
    IRepositoryDiscoveryService,
    IWorkingTreeService,
    IHistoryService,
    IBranchService,
    IRemoteService,
    IStashService,
    ICommitRewriteService,
    ICherryPickService,
    IResetService,
    IConflictResolverService,
    IMergeService,
    IRebaseService,
    ICommitCombinePreviewService,
    ICommitCombineService
{
    /// <summary>
    /// Holds one readonly reference per implemented interface, each set once in the
    /// fourteen-parameter constructor and read only by the forwarding methods. Which concrete
    /// services they hold depends on which public constructor was used.
    /// </summary>
    private readonly IRepositoryDiscoveryService _repositories;
    private readonly IWorkingTreeService _workingTree;
    private readonly IHistoryService _history;
    private readonly IBranchService _branches;
    private readonly IRemoteService _remote;
    private readonly IStashService _stashes;
    private readonly ICommitRewriteService _commitRewrite;
    private readonly ICherryPickService _cherryPick;
    private readonly IResetService _reset;
    private readonly IConflictResolverService _conflictResolver;
    private readonly IMergeService _merge;
    private readonly IRebaseService _rebase;
    private readonly ICommitCombinePreviewService _commitCombinePreview;
    private readonly ICommitCombineService _commitCombine;
    /// <summary>
    /// Pairs with StartRebaseAsync: the RebasePreview returned here has the same type as the
    /// reviewed argument that StartRebaseAsync takes, and this class passes it along without
    /// comparing it to the repository's current state.
    /// </summary>
    public Task<RebasePreview> GetRebasePreviewAsync(string path, string target, CancellationToken cancellationToken = default)
        => _rebase.GetRebasePreviewAsync(path, target, cancellationToken);

    /// <summary>
    /// This class neither sets nor checks confirmPublishedRewrite; the flag reaches the rebase
    /// service exactly as the caller passed it, together with the reviewed preview.
    /// </summary>
    public Task<RebaseResult> StartRebaseAsync(string path, RebasePreview reviewed, bool confirmPublishedRewrite, CancellationToken cancellationToken = default)
        => _rebase.StartRebaseAsync(path, reviewed, confirmPublishedRewrite, cancellationToken);

    /// <summary>
    /// Convenience constructor that builds a full default service set from one Git runner and hands
    /// it to the private record constructor. C# runs no statements before a this(...) call, so the
    /// static factory is what lets the shared instances be created once and then spread across all
    /// fourteen parameters. Calling a factory once per argument would instead create separate,
    /// unshared services. A null gitEnvironment is passed on to the remote service only.
    /// </summary>
    public RepositoryWorkspaceService(
        IGitCliRunner git,
        GitExecutionEnvironment? gitEnvironment = null)
        : this(CreateDefaultServices(git, gitEnvironment))
    {
    }

    /// <summary>
    /// Unpacks the record built by CreateDefaultServices into the fourteen-parameter constructor,
    /// in field order, so that every field receives an instance from the same default set.
    /// </summary>
    private RepositoryWorkspaceService(DefaultServices services)
        : this(
            services.Repositories,
            services.WorkingTree,
            services.History,
            services.Branches,
            services.Remote,
            services.Stashes,
            services.CommitRewrite,
            services.CherryPick,
            services.Reset,
            services.ConflictResolver,
            services.Merge,
            services.Rebase,
            services.CommitCombinePreview,
            services.CommitCombine)
    {
    }

    /// <summary>
    /// Injection constructor for callers that supply their own services. Each argument is stored as
    /// given, and one object may be passed for several parameters if it implements several of the
    /// interfaces.
    /// </summary>
    public RepositoryWorkspaceService(
        IRepositoryDiscoveryService repositories,
        IWorkingTreeService workingTree,
        IHistoryService history,
        IBranchService branches,
        IRemoteService remote,
        IStashService stashes,
        ICommitRewriteService commitRewrite,
        ICherryPickService cherryPick,
        IResetService reset,
        IConflictResolverService conflictResolver,
        IMergeService merge,
        IRebaseService rebase,
        ICommitCombinePreviewService commitCombinePreview,
        ICommitCombineService commitCombine)
    {
        _repositories = repositories;
        _workingTree = workingTree;
        _history = history;
        _branches = branches;
        _remote = remote;
        _stashes = stashes;
        _commitRewrite = commitRewrite;
        _cherryPick = cherryPick;
        _reset = reset;
        _conflictResolver = conflictResolver;
        _merge = merge;
        _rebase = rebase;
        _commitCombinePreview = commitCombinePreview;
        _commitCombine = commitCombine;
    }

    /// <summary>
    /// CreateEntryAsync, InitializeAsync and CreateWslEntryAsync all go to the discovery service
    /// and return the same RepositoryEntry type. The WSL variant takes a distribution name plus a
    /// Linux path instead of a single path.
    /// </summary>
    public Task<RepositoryEntry> CreateEntryAsync(string path, CancellationToken cancellationToken = default)
        => _repositories.CreateEntryAsync(path, cancellationToken);
    /// <summary>
    /// Tag creation is routed to the branch service, not the history service, even though it takes
    /// a commit hash.
    /// </summary>
    public Task CreateTagAsync(string repositoryPath, string name, string commitHash, CancellationToken cancellationToken = default)
        => _branches.CreateTagAsync(repositoryPath, name, commitHash, cancellationToken);
    public Task<RepositoryEntry> InitializeAsync(string path, CancellationToken cancellationToken = default)
        => _repositories.InitializeAsync(path, cancellationToken);
    public Task<RepositoryEntry> CreateWslEntryAsync(string distribution, string linuxPath, CancellationToken cancellationToken = default)
        => _repositories.CreateWslEntryAsync(distribution, linuxPath, cancellationToken);
    /// <summary>
    /// Status and snapshot are two separate calls to the working-tree service. This class caches
    /// neither, so every call reaches the service again.
    /// </summary>
    public Task<RepositoryStatus> GetStatusAsync(string path, CancellationToken cancellationToken = default)
        => _workingTree.GetStatusAsync(path, cancellationToken);
    public Task<RepositorySnapshot> GetSnapshotAsync(string path, CancellationToken cancellationToken = default)
        => _workingTree.GetSnapshotAsync(path, cancellationToken);
    /// <summary>
    /// GetDiffAsync returns the diff as one string, while GetHunksAsync returns DiffHunk values.
    /// Those DiffHunk values have the type that StageHunkAsync, UnstageHunkAsync and the line-level
    /// methods take back.
    /// </summary>
    public Task<string> GetDiffAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default)
        => _workingTree.GetDiffAsync(repositoryPath, file, cancellationToken);
    public Task<IReadOnlyList<DiffHunk>> GetHunksAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default)
        => _workingTree.GetHunksAsync(repositoryPath, file, cancellationToken);
    public Task StageAsync(string repositoryPath, string filePath, CancellationToken cancellationToken = default)
        => _workingTree.StageAsync(repositoryPath, filePath, cancellationToken);
    /// <summary>
    /// The Many variants pass the whole list to the working-tree service in one call instead of
    /// looping over StageAsync or UnstageAsync here. An empty list is forwarded as it is.
    /// </summary>
    public Task StageManyAsync(string repositoryPath, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
        => _workingTree.StageManyAsync(repositoryPath, filePaths, cancellationToken);
    public Task UnstageAsync(string repositoryPath, string filePath, CancellationToken cancellationToken = default)
        => _workingTree.UnstageAsync(repositoryPath, filePath, cancellationToken);
    public Task UnstageManyAsync(string repositoryPath, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
        => _workingTree.UnstageManyAsync(repositoryPath, filePaths, cancellationToken);
    /// <summary>
    /// DiscardAsync takes the ChangedFile rather than a bare path, unlike StageAsync, so the
    /// working-tree service receives the file's whole change record.
    /// </summary>
    public Task DiscardAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default)
        => _workingTree.DiscardAsync(repositoryPath, file, cancellationToken);
    public Task IgnoreAsync(
        string repositoryPath,
        string filePath,
        bool directory,
        CancellationToken cancellationToken = default)
        => _workingTree.IgnoreAsync(repositoryPath, filePath, directory, cancellationToken);
    public Task StageHunkAsync(string repositoryPath, DiffHunk hunk, CancellationToken cancellationToken = default)
        => _workingTree.StageHunkAsync(repositoryPath, hunk, cancellationToken);
    public Task UnstageHunkAsync(string repositoryPath, DiffHunk hunk, CancellationToken cancellationToken = default)
        => _workingTree.UnstageHunkAsync(repositoryPath, hunk, cancellationToken);
    /// <summary>
    /// selectedLineIndices is a set, so no line index can appear twice. This class does not check
    /// the indices against the hunk; both travel together to the working-tree service.
    /// </summary>
    public Task StageLinesAsync(
        string repositoryPath,
        DiffHunk hunk,
        IReadOnlySet<int> selectedLineIndices,
        CancellationToken cancellationToken = default)
        => _workingTree.StageLinesAsync(repositoryPath, hunk, selectedLineIndices, cancellationToken);
    public Task UnstageLinesAsync(
        string repositoryPath,
        DiffHunk hunk,
        IReadOnlySet<int> selectedLineIndices,
        CancellationToken cancellationToken = default)
        => _workingTree.UnstageLinesAsync(repositoryPath, hunk, selectedLineIndices, cancellationToken);
    /// <summary>
    /// Commits through the working-tree service. Under the convenience constructor, this is the
    /// same instance that the stash, rewrite, reset, merge, rebase and cherry-pick services
    /// receive.
    /// </summary>
    public Task CommitAsync(string repositoryPath, string message, CancellationToken cancellationToken = default)
        => _workingTree.CommitAsync(repositoryPath, message, cancellationToken);
    /// <summary>
    /// The cancellation token comes before scope, so a caller that wants a scope other than
    /// CurrentBranch must also pass a token or use named arguments. As C# takes default values from
    /// the compile-time type, these defaults apply only to calls made through this class; a call
    /// through IHistoryService uses that interface's defaults.
    /// </summary>
    public Task<IReadOnlyList<CommitInfo>> GetCommitsAsync(
        string repositoryPath,
        string? searchQuery = null,
        CancellationToken cancellationToken = default,
        HistoryScope scope = HistoryScope.CurrentBranch)
        => _history.GetCommitsAsync(repositoryPath, searchQuery, cancellationToken, scope);

    /// <summary>
    /// Both this call and GetCommitDiffAsync identify the commit by hash, and the diff call adds a
    /// file path. A caller can therefore list a commit's files first and then ask for the diff of
    /// one of them.
    /// </summary>
    public Task<IReadOnlyList<CommitFile>> GetCommitFilesAsync(
        string repositoryPath,
        string hash,
        CancellationToken cancellationToken = default)
        => _history.GetCommitFilesAsync(repositoryPath, hash, cancellationToken);

    public Task<string> GetCommitDiffAsync(
        string repositoryPath,
        string hash,
        string filePath,
        CancellationToken cancellationToken = default)
        => _history.GetCommitDiffAsync(repositoryPath, hash, filePath, cancellationToken);
    /// <summary>
    /// GetBranchesAsync and GetRepositoryRefsAsync are separate calls on the branch service with
    /// different result types, and neither result is cached here.
    /// </summary>
    public Task<IReadOnlyList<BranchInfo>> GetBranchesAsync(string repositoryPath, CancellationToken cancellationToken = default)
        => _branches.GetBranchesAsync(repositoryPath, cancellationToken);

    public Task<RepositoryRefs> GetRepositoryRefsAsync(string repositoryPath, CancellationToken cancellationToken = default)
        => _branches.GetRepositoryRefsAsync(repositoryPath, cancellationToken);
    public Task CheckoutAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default)
        => _branches.CheckoutAsync(repositoryPath, branchName, cancellationToken);

    /// <summary>
    /// This method offers one of three ways to start from a remote branch. CheckoutRemoteAsync and
    /// CreateBranchFromRemoteAsync take the local branch name from the caller, and the second also
    /// takes a checkout flag. SwitchToRemoteAsync takes only the remote branch and returns a string
    /// produced by the branch service.
    /// </summary>
    public Task CheckoutRemoteAsync(
        string repositoryPath,
        string remoteBranch,
        string localBranch,
        CancellationToken cancellationToken = default)
        => _branches.CheckoutRemoteAsync(repositoryPath, remoteBranch, localBranch, cancellationToken);
    public Task<string> SwitchToRemoteAsync(string repositoryPath, string remoteBranch, CancellationToken cancellationToken = default)
        => _branches.SwitchToRemoteAsync(repositoryPath, remoteBranch, cancellationToken);

    public Task CreateBranchFromRemoteAsync(
        string repositoryPath,
        string remoteBranch,
        string localBranch,
        bool checkout,
        CancellationToken cancellationToken = default)
        => _branches.CreateBranchFromRemoteAsync(repositoryPath, remoteBranch, localBranch, checkout, cancellationToken);
    /// <summary>
    /// CreateBranchAsync and CreateAndCheckoutBranchAsync are distinct service calls. The combined
    /// one is not built here from CreateBranchAsync followed by CheckoutAsync.
    /// </summary>
    public Task CreateBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default)
        => _branches.CreateBranchAsync(repositoryPath, branchName, cancellationToken);

    public Task CreateAndCheckoutBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default)
        => _branches.CreateAndCheckoutBranchAsync(repositoryPath, branchName, cancellationToken);
    public Task DeleteBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default)
        => _branches.DeleteBranchAsync(repositoryPath, branchName, cancellationToken);
    /// <summary>
    /// ForceDeleteBranchAsync is a separate entry point from DeleteBranchAsync, so the caller
    /// chooses between them and this class never falls back from one to the other.
    /// </summary>
    public Task ForceDeleteBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default)
        => _branches.ForceDeleteBranchAsync(repositoryPath, branchName, cancellationToken);
    /// <summary>
    /// includeTags follows the cancellation token, so passing it by position also requires a token;
    /// it defaults to false.
    /// </summary>
    public Task PushAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default,
        bool includeTags = false)
        => _remote.PushAsync(repositoryPath, accessProfile, cancellationToken, includeTags);

    /// <summary>
    /// Pairs with ForcePushAsync, which takes a ForcePushPreview back. A null branch is passed
    /// through as null.
    /// </summary>
    public Task<ForcePushPreview> GetForcePushPreviewAsync(
        string repositoryPath,
        string? branch,
        CancellationToken cancellationToken = default)
        => _remote.GetForcePushPreviewAsync(repositoryPath, branch, cancellationToken);

    /// <summary>
    /// The preview is forwarded unchanged and is not compared with the remote here. The access
    /// profile, token and includeTags keep the same positional order as in PushAsync.
    /// </summary>
    public Task ForcePushAsync(
        string repositoryPath,
        ForcePushPreview preview,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default,
        bool includeTags = false)
        => _remote.ForcePushAsync(repositoryPath, preview, accessProfile, cancellationToken, includeTags);
    public Task<IReadOnlyList<string>> GetRemotesAsync(string repositoryPath, CancellationToken cancellationToken = default)
        => _remote.GetRemotesAsync(repositoryPath, cancellationToken);
    public Task AddRemoteAsync(string repositoryPath, string name, string url, CancellationToken cancellationToken = default)
        => _remote.AddRemoteAsync(repositoryPath, name, url, cancellationToken);
    public Task UpdateRemoteAsync(
        string repositoryPath,
        string oldName,
        string name,
        string url,
        CancellationToken cancellationToken = default)
        => _remote.UpdateRemoteAsync(repositoryPath, oldName, name, url, cancellationToken);
    public Task RemoveRemoteAsync(string repositoryPath, string name, CancellationToken cancellationToken = default)
        => _remote.RemoveRemoteAsync(repositoryPath, name, cancellationToken);
    /// <summary>
    /// TestRemoteUrlAsync takes a URL directly, unlike TestRemoteAccessAsync, which takes a remote
    /// name that defaults to origin.
    /// </summary>
    public Task TestRemoteUrlAsync(
        string repositoryPath,
        string url,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default)
        => _remote.TestRemoteUrlAsync(repositoryPath, url, accessProfile, cancellationToken);
    /// <summary>
    /// FetchRemoteAsync names one remote, while FetchAsync takes no remote name. Both go to the
    /// remote service with an optional access profile.
    /// </summary>
    public Task FetchRemoteAsync(
        string repositoryPath,
        string name,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default)
        => _remote.FetchRemoteAsync(repositoryPath, name, accessProfile, cancellationToken);
    public Task PublishBranchAsync(
        string repositoryPath,
        string branch,
        string remoteName,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default,
        bool includeTags = false)
        => _remote.PublishBranchAsync(repositoryPath, branch, remoteName, accessProfile, cancellationToken, includeTags);
    /// <summary>
    /// There are two DeleteRemoteBranchAsync overloads. This one takes a BranchInfo, the type
    /// GetBranchesAsync returns. The other takes a RemoteBranchTarget from
    /// GetRemoteBranchTargetAsync, and overload resolution picks between them by the type of the
    /// second argument.
    /// </summary>
    public Task DeleteRemoteBranchAsync(
        string repositoryPath,
        BranchInfo branch,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default)
        => _remote.DeleteRemoteBranchAsync(repositoryPath, branch, accessProfile, cancellationToken);
    /// <summary>
    /// Turns a tracking name into the RemoteBranchTarget accepted by the second
    /// DeleteRemoteBranchAsync overload.
    /// </summary>
    public Task<RemoteBranchTarget> GetRemoteBranchTargetAsync(
        string repositoryPath,
        string trackingName,
        CancellationToken cancellationToken = default)
        => _remote.GetRemoteBranchTargetAsync(repositoryPath, trackingName, cancellationToken);
    public Task DeleteRemoteBranchAsync(
        string repositoryPath,
        RemoteBranchTarget target,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default)
        => _remote.DeleteRemoteBranchAsync(repositoryPath, target, accessProfile, cancellationToken);

    public Task FetchAsync(string repositoryPath, AccessProfile? accessProfile = null, CancellationToken cancellationToken = default)
        => _remote.FetchAsync(repositoryPath, accessProfile, cancellationToken);
    public Task PullAsync(string repositoryPath, AccessProfile? accessProfile = null, CancellationToken cancellationToken = default)
        => _remote.PullAsync(repositoryPath, accessProfile, cancellationToken);
    /// <summary>
    /// remoteName defaults to "origin" only for calls made through this class's type. C# takes
    /// default arguments from the compile-time type, so a call through IRemoteService uses whatever
    /// default that interface declares.
    /// </summary>
    public Task<string> GetRemoteUrlAsync(
        string repositoryPath,
        string remoteName = "origin",
        CancellationToken cancellationToken = default)
        => _remote.GetRemoteUrlAsync(repositoryPath, remoteName, cancellationToken);

    /// <summary>
    /// Here the access profile comes before remoteName, so callers that pass arguments by position
    /// must follow each method's own order.
    /// </summary>
    public Task TestRemoteAccessAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        string remoteName = "origin",
        CancellationToken cancellationToken = default)
        => _remote.TestRemoteAccessAsync(repositoryPath, accessProfile, remoteName, cancellationToken);
    /// <summary>
    /// The stash methods route to the stash service, so CreateAsync, PopAsync and DropAsync on this
    /// class act on stashes, not on repositories or branches.
    /// </summary>
    public Task<IReadOnlyList<StashEntry>> GetStashesAsync(string repositoryPath, CancellationToken cancellationToken = default)
        => _stashes.GetStashesAsync(repositoryPath, cancellationToken);
    public Task CreateAsync(string repositoryPath, string message, bool includeUntracked, CancellationToken cancellationToken = default)
        => _stashes.CreateAsync(repositoryPath, message, includeUntracked, cancellationToken);
    /// <summary>
    /// PopAsync returns a StashApplyResult, while DropAsync returns a plain Task. Both identify the
    /// stash by its reference string.
    /// </summary>
    public Task<StashApplyResult> PopAsync(string repositoryPath, string stashReference, CancellationToken cancellationToken = default)
        => _stashes.PopAsync(repositoryPath, stashReference, cancellationToken);
    public Task DropAsync(string repositoryPath, string stashReference, CancellationToken cancellationToken = default)
        => _stashes.DropAsync(repositoryPath, stashReference, cancellationToken);
    /// <summary>
    /// AmendAsync returns the same AmendPreview type as this method and also takes the expected
    /// head hash and a published-rewrite confirmation. This class checks neither.
    /// </summary>
    public Task<AmendPreview> GetAmendPreviewAsync(string repositoryPath, CancellationToken cancellationToken = default)
        => _commitRewrite.GetAmendPreviewAsync(repositoryPath, cancellationToken);
    /// <summary>
    /// Its result has the type of the reviewed argument taken by CombineAsync, DeleteAsync and
    /// MoveToBranchAsync. All three route to the commit-combine service and return a RebaseResult.
    /// An empty selectedHashes collection is forwarded as is.
    /// </summary>
    public Task<CommitCombinePreview> GetPreviewAsync(
        string path,
        IReadOnlyCollection<string> selectedHashes,
        CancellationToken cancellationToken = default)
        => _commitCombinePreview.GetPreviewAsync(path, selectedHashes, cancellationToken);
    public Task<RebaseResult> CombineAsync(
        string path,
        CommitCombinePreview reviewed,
        string message,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default)
        => _commitCombine.CombineAsync(path, reviewed, message, confirmPublishedRewrite, cancellationToken);

    /// <summary>
    /// DeleteAsync routes to the commit-combine service, not to branch or remote deletion. Only the
    /// reviewed preview and the confirmation flag are passed.
    /// </summary>
    public Task<RebaseResult> DeleteAsync(
        string path,
        CommitCombinePreview reviewed,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default)
        => _commitCombine.DeleteAsync(path, reviewed, confirmPublishedRewrite, cancellationToken);

    /// <summary>
    /// MoveToBranchAsync differs from DeleteAsync only by the added branchName, which is forwarded
    /// after the reviewed preview.
    /// </summary>
    public Task<RebaseResult> MoveToBranchAsync(
        string path,
        CommitCombinePreview reviewed,
        string branchName,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default)
        => _commitCombine.MoveToBranchAsync(path, reviewed, branchName, confirmPublishedRewrite, cancellationToken);
    public Task<AmendPreview> AmendAsync(
        string repositoryPath,
        string expectedHeadHash,
        string newMessage,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default)
        => _commitRewrite.AmendAsync(repositoryPath, expectedHeadHash, newMessage, confirmPublishedRewrite, cancellationToken);
    public Task<CherryPickPreview> GetCherryPickPreviewAsync(
        string repositoryPath,
        string commitHash,
        CancellationToken cancellationToken = default)
        => _cherryPick.GetCherryPickPreviewAsync(repositoryPath, commitHash, cancellationToken);

    /// <summary>
    /// CherryPickAsync takes the commit hash and the head hash the caller expects. The preview from
    /// GetCherryPickPreviewAsync is not passed back, only these hashes.
    /// </summary>
    public Task<CherryPickResult> CherryPickAsync(
        string repositoryPath,
        string commitHash,
        string expectedHeadHash,
        CancellationToken cancellationToken = default)
        => _cherryPick.CherryPickAsync(repositoryPath, commitHash, expectedHeadHash, cancellationToken);
    /// <summary>
    /// The state, continue and abort calls here match the merge and rebase calls further down, each
    /// group routed to its own service.
    /// </summary>
    public Task<CherryPickState> GetCherryPickStateAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _cherryPick.GetCherryPickStateAsync(repositoryPath, cancellationToken);

    public Task<CherryPickResult> ContinueCherryPickAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _cherryPick.ContinueCherryPickAsync(repositoryPath, cancellationToken);
    public Task AbortCherryPickAsync(string repositoryPath, CancellationToken cancellationToken = default)
        => _cherryPick.AbortCherryPickAsync(repositoryPath, cancellationToken);
    public Task<ConflictContent> GetConflictContentAsync(
        string repositoryPath,
        string filePath,
        CancellationToken cancellationToken = default)
        => _conflictResolver.GetConflictContentAsync(repositoryPath, filePath, cancellationToken);

    /// <summary>
    /// Writes a resolution for a file whose content came from GetConflictContentAsync. It passes
    /// the expected ConflictSnapshot, the chosen encoding, a delete flag and a result mode string
    /// to the conflict resolver in the same order.
    /// </summary>
    public Task SaveAndStageResolutionAsync(
        string repositoryPath,
        string filePath,
        string resolvedContent,
        System.Text.Encoding encoding,
        ConflictSnapshot expectedSnapshot,
        bool deleteFile,
        string resultMode,
        CancellationToken cancellationToken = default)
        => _conflictResolver.SaveAndStageResolutionAsync(
            repositoryPath,
            filePath,
            resolvedContent,
            encoding,
            expectedSnapshot,
            deleteFile,
            resultMode,
            cancellationToken);
    public Task<MergePreview> GetMergePreviewAsync(
        string repositoryPath,
        string targetBranch,
        CancellationToken cancellationToken = default)
        => _merge.GetMergePreviewAsync(repositoryPath, targetBranch, cancellationToken);

    /// <summary>
    /// MergeAsync carries three expectations: the current branch, the head hash and the target
    /// hash. They reach the merge service as given, with no check against the repository here.
    /// </summary>
    public Task<MergeResult> MergeAsync(
        string repositoryPath,
        string targetBranch,
        string expectedCurrentBranch,
        string expectedHeadHash,
        string expectedTargetHash,
        CancellationToken cancellationToken = default)
        => _merge.MergeAsync(repositoryPath, targetBranch, expectedCurrentBranch, expectedHeadHash, expectedTargetHash, cancellationToken);
    public Task<MergeState> GetMergeStateAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _merge.GetMergeStateAsync(repositoryPath, cancellationToken);

    public Task<MergeResult> ContinueMergeAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _merge.ContinueMergeAsync(repositoryPath, cancellationToken);

    public Task AbortMergeAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _merge.AbortMergeAsync(repositoryPath, cancellationToken);
    /// <summary>
    /// Rebase state, continue and abort go to the same rebase instance as GetRebasePreviewAsync and
    /// StartRebaseAsync.
    /// </summary>
    public Task<RebaseState> GetRebaseStateAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _rebase.GetRebaseStateAsync(repositoryPath, cancellationToken);

    public Task<RebaseResult> ContinueRebaseAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _rebase.ContinueRebaseAsync(repositoryPath, cancellationToken);

    public Task AbortRebaseAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
        => _rebase.AbortRebaseAsync(repositoryPath, cancellationToken);
    public Task<ResetPreview> GetResetPreviewAsync(
        string repositoryPath,
        string selectedCommitHash,
        CancellationToken cancellationToken = default)
        => _reset.GetResetPreviewAsync(repositoryPath, selectedCommitHash, cancellationToken);

    /// <summary>
    /// Takes two separate confirmation flags, one for rewriting published history and one for
    /// discarding changes, plus the expected head hash. None of them is read here; all reach the
    /// reset service unchanged.
    /// </summary>
    public Task ResetAsync(
        string repositoryPath,
        ResetMode mode,
        string selectedCommitHash,
        string expectedHeadHash,
        bool confirmPublishedRewrite,
        bool confirmDiscardChanges,
        CancellationToken cancellationToken = default)
        => _reset.ResetAsync(repositoryPath, mode, selectedCommitHash, expectedHeadHash, confirmPublishedRewrite, confirmDiscardChanges, cancellationToken);
    public const int MaxSearchResults = 500;

    /// <summary>
    /// Builds the default service graph in dependency order. Services that others need are created
    /// first and kept in locals, so the same instance is both injected into its dependents and
    /// exposed through this class.
    /// </summary>
    private static DefaultServices CreateDefaultServices(
        IGitCliRunner git,
        GitExecutionEnvironment? gitEnvironment)
    {
        // Created first because the cherry-pick, merge, rebase, combine-preview, stash,
        // commit-rewrite, reset and commit-combine services all receive this one instance.
        IWorkingTreeService workingTree = new WorkingTreeService(git);
        ICherryPickService cherryPick = new CherryPickService(git, workingTree);
        IMergeService merge = new MergeService(git, workingTree);
        IRebaseService rebase = new RebaseService(git, workingTree);
        // Receives the exact cherry-pick, merge and rebase instances that this class also forwards
        // to. Any call it makes on them therefore reaches the same objects a caller reaches
        // through this class.
        ICommitCombinePreviewService commitCombinePreview = new CommitCombinePreviewService(
            git,
            workingTree,
            cherryPick,
            merge,
            rebase);
        // RemoteService is the only service given gitEnvironment; the rest receive the runner
        // alone or with other services. CommitCombineService is built last because it needs the
        // combine-preview and rebase instances.
        return new DefaultServices(
            new RepositoryDiscoveryService(git),
            workingTree,
            new HistoryService(git),
            new BranchService(git),
            new RemoteService(git, gitEnvironment),
            new StashService(git, workingTree),
            new CommitRewriteService(git, workingTree),
            cherryPick,
            new ResetService(git, workingTree),
            new ConflictResolverService(git),
            merge,
            rebase,
            commitCombinePreview,
            new CommitCombineService(git, commitCombinePreview, workingTree, rebase));
    }
    /// <summary>
    /// Carries one default set of services from the static factory through the constructor chain.
    /// Its positional order matches the fourteen-parameter constructor, and because it is private,
    /// only code inside this class can create it.
    /// </summary>
    private sealed record DefaultServices(
        IRepositoryDiscoveryService Repositories,
        IWorkingTreeService WorkingTree,
        IHistoryService History,
        IBranchService Branches,
        IRemoteService Remote,
        IStashService Stashes,
        ICommitRewriteService CommitRewrite,
        ICherryPickService CherryPick,
        IResetService Reset,
        IConflictResolverService ConflictResolver,
        IMergeService Merge,
        IRebaseService Rebase,
        ICommitCombinePreviewService CommitCombinePreview,
        ICommitCombineService CommitCombine);
}
