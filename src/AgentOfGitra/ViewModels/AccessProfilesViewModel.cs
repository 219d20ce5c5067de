/*
 * Backs a form for creating, editing and deleting SSH-key access profiles, keeping an observable
 * list in step with the store. The constructor fills the list from the store, sorted by name.
 * Selecting a profile copies its fields into the editable text properties, and NewProfile clears
 * them. Saving validates the trimmed fields, builds a new record or a copy of the selected one,
 * persists it through the registry, then replaces or appends the list entry. Failures other than
 * cancellation are shown in the status message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentOfGitra.ViewModels;

public sealed partial class AccessProfilesViewModel : ViewModelBase
{
    private readonly AccessProfileRegistry _registry;
    private readonly AccessProfileStore _store;

    /// <summary>
    /// Changing the selection re-evaluates whether Delete can run and updates the form title.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyPropertyChangedFor(nameof(FormTitle))]
    private AccessProfile? selectedProfile;

    public string FormTitle => SelectedProfile is null ? "Create profile" : "Edit profile";

    public System.Collections.ObjectModel.ObservableCollection<AccessProfile> Profiles { get; } = new();

    /// <summary>
    /// Save is enabled only while both name and key path contain non-whitespace text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string profileName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string sshKeyPath = string.Empty;

    [ObservableProperty]
    private string wslDistribution = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public AccessProfilesViewModel(AccessProfileRegistry registry, AccessProfileStore store)
    {
        _registry = registry;
        _store = store;
        Reload();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        var name = ProfileName.Trim();
        var path = SshKeyPath.Trim();
        var wsl = WslDistribution.Trim();
        // The profile being edited is skipped by Id and names are compared case-insensitively, so
        // renaming "Work" to "work" on that profile passes, but creating "work" while "Work"
        // exists fails.
        if (Profiles.Any(profile => profile.Id != SelectedProfile?.Id && string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"A profile named '{name}' already exists.";
            return;
        }
        // A path counts as Linux when it starts with one slash but not two: "/home/u/.ssh/id"
        // qualifies and skips the local existence check, while "//server/share/id" does not.
        var isLinuxPath = path.StartsWith("/", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal);
        if (!isLinuxPath && !System.IO.File.Exists(path))
        {
            StatusMessage = "SSH key file was not found.";
            return;
        }

        if (!string.IsNullOrEmpty(wsl) && !isLinuxPath)
        {
            StatusMessage = "A WSL profile requires an absolute Linux key path.";
            return;
        }

        // New profiles get a 32-character hex Id from a hyphen-free GUID. Edits use a
        // with-expression, so the Id and type stay unchanged. An empty WSL field is stored as
        // null.
        var profile = SelectedProfile is null
            ? new AccessProfile(Guid.NewGuid().ToString("N"), name, AccessProfileType.SshKey, path, null, string.IsNullOrEmpty(wsl) ? null : wsl)
            : SelectedProfile with { Name = name, SshKeyPath = path, WslDistribution = string.IsNullOrEmpty(wsl) ? null : wsl };
        try
        {
            await _registry.SaveProfileAsync(_store, profile, cancellationToken);
            // The Id lookup decides between replacing the entry in place and appending it.
            // Appended entries are not re-sorted by name.
            var index = Profiles.ToList().FindIndex(item => item.Id == profile.Id);
            if (index < 0)
            {
                Profiles.Add(profile);
            }
            else
            {
                Profiles[index] = profile;
            }

            // Reassigning the selection runs OnSelectedProfileChanged, which clears StatusMessage,
            // so the status must be set afterwards.
            SelectedProfile = profile;
            StatusMessage = $"Profile '{profile.Name}' saved.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusMessage = exception.Message;
        }
    }

    private bool CanSave => !string.IsNullOrWhiteSpace(ProfileName) && !string.IsNullOrWhiteSpace(SshKeyPath);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync(CancellationToken cancellationToken)
    {
        var profile = SelectedProfile;
        if (profile is null)
        {
            return;
        }

        try
        {
            await _registry.RemoveProfileAsync(_store, profile.Id, cancellationToken);
            // The list changes only after the registry call completes, so a failure leaves the
            // list and selection as they were.
            Profiles.Remove(profile);
            SelectedProfile = null;
            StatusMessage = $"Profile '{profile.Name}' deleted. Repositories now use the default Git configuration.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusMessage = exception.Message;
        }
    }

    private bool CanDelete => SelectedProfile is not null;

    [RelayCommand]
    private void NewProfile()
    {
        SelectedProfile = null;
        ProfileName = string.Empty;
        SshKeyPath = string.Empty;
        WslDistribution = string.Empty;
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private void SetSshKeyPath(string path)
    {
        SshKeyPath = path;
    }

    private void Reload()
    {
        Profiles.Clear();
        // The list is cleared first so repeated loads do not duplicate entries.
        foreach (var profile in _store.Profiles.OrderBy(profile => profile.Name))
        {
            Profiles.Add(profile);
        }
    }

    /// <summary>
    /// This also runs when the selection becomes null, which empties every form field.
    /// </summary>
    partial void OnSelectedProfileChanged(AccessProfile? value)
    {
        ProfileName = value?.Name ?? string.Empty;
        SshKeyPath = value?.SshKeyPath ?? string.Empty;
        WslDistribution = value?.WslDistribution ?? string.Empty;
        StatusMessage = string.Empty;
    }
}
