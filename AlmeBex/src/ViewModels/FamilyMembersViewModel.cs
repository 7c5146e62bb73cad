/*
 * Keeps two display lists of the signed-in user's family, active members and removed ones, in step
 * with the user repository. Every edit, removal, restore and refresh, and every repository Changed
 * event, funnels into RebuildAsync. RebuildAsync reads the family, filters and sorts it on the
 * calling thread, then refills both collections through the dispatcher captured at construction.
 * Failures on the edit and load paths are logged and turned into a short ErrorMessage for the
 * view. FamilyMemberItem wraps each User with the display strings and permission flags one row
 * needs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// Lists the members of the signed-in user's family and exposes the family-manager
/// actions: rename, change role, and remove non-manager members.
/// </summary>
public partial class FamilyMembersViewModel : ObservableObject
{
    private readonly IUserRepository _users;
    private readonly IAuthService _auth;
    private readonly ILogger<FamilyMembersViewModel> _logger;
    /// <summary>
    /// Taken from the constructing thread, so the view model must be created on a thread that has a
    /// DispatcherQueue for RebuildAsync's enqueued updates to run.
    /// </summary>
    private readonly DispatcherQueue _ui;

    public ObservableCollection<FamilyMemberItem> Members { get; } = new();
    public ObservableCollection<FamilyMemberItem> RemovedMembers { get; } = new();

    /// <summary>
    /// Computed from RemovedMembers.Count, so it raises no change event of its own; RebuildAsync
    /// raises it by hand after refilling the list.
    /// </summary>
    public bool HasRemovedMembers => RemovedMembers.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool isLoading;

    [ObservableProperty] private string? errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private int memberCount;

    /// <summary>
    /// True when no members have rendered yet and nothing is loading.
    /// </summary>
    public bool IsEmpty => MemberCount == 0 && !IsLoading;

    /// <summary>
    /// True when the signed-in user is the family manager.
    /// </summary>
    public bool IsFamilyManager => _auth.CurrentUser?.Role == UserRole.Manager;

    public FamilyMembersViewModel(
        IUserRepository users,
        IAuthService auth,
        ILogger<FamilyMembersViewModel> logger)
    {
        _users = users;
        _auth = auth;
        _logger = logger;
        _ui = DispatcherQueue.GetForCurrentThread();

        // Any change to a member row triggers a full rebuild of both displayed lists.
        _users.Changed += (_, _) => OnUsersChanged();
    }

    /// <summary>
    /// An event handler cannot await, so the rebuild task is discarded here rather than awaited.
    /// </summary>
    private void OnUsersChanged() => _ = RebuildAsync();

    /// <summary>Renames a member; an Admin set to Editor is demoted.</summary>
    public async Task UpdateProfileAsync(Guid userId, string? displayName, UserRole role)
    {
        try
        {
            await _users.UpdateProfileAsync(userId, displayName, CancellationToken.None);
            // The role check reads the row as Members held it at the last rebuild, before this
            // save; only a member shown as Admin and now asked to be Editor gets DemoteAdminAsync,
            // and no other role value is written by this method.
            if (role == UserRole.Editor && Members.FirstOrDefault(m => m.Member.Id == userId)?.Role == UserRole.Admin)
                await _users.DemoteAdminAsync(userId, CancellationToken.None);
            // RebuildAsync hands the list update to the dispatcher, so the rows may change shortly
            // after this call returns.
            await RebuildAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update family member {UserId}", userId);
            ErrorMessage = "Couldn't save that change.";
        }
    }

    /// <summary>Removes a member from the family; they stay listed as restorable.</summary>
    public Task RemoveMemberAsync(Guid userId) => SetRemovedAsync(userId, true);

    /// <summary>Brings a removed member back into the family.</summary>
    public Task RestoreMemberAsync(Guid userId) => SetRemovedAsync(userId, false);

    /// <summary>
    /// Shared by remove and restore: after the repository call, the rebuild puts the row in Members
    /// or RemovedMembers depending on whether its RemovedAt is set.
    /// </summary>
    private async Task SetRemovedAsync(Guid userId, bool removed)
    {
        try
        {
            await _users.SetRemovedAsync(userId, removed, CancellationToken.None);
            await RebuildAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to change family member {UserId}", userId);
            ErrorMessage = "Couldn't save that change.";
        }
    }

    /// <summary>Loads the family's members.</summary>
    public Task LoadAsync() => RefreshCommand.ExecuteAsync(null);

    /// <summary>
    /// The generated RefreshCommand wraps this method, and LoadAsync awaits it through that
    /// command; IsLoading is cleared in finally so a failed load does not leave the spinner on.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            await RebuildAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load family members");
            ErrorMessage = "Couldn't load the family right now.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task RebuildAsync()
    {
        var user = _auth.CurrentUser;
        var currentUserId = user?.Id;
        // With nobody signed in, both lists keep whatever they last showed.
        if (user is null) return;
        var currentFamilyId = user.FamilyId;
        var users = await _users.GetByFamilyIdAsync(currentFamilyId, CancellationToken.None);

        // Managers come first, then teachers, then everyone else, including a null role. Names
        // break ties; ?? skips only null, so an empty DisplayName still sorts as empty.
        var allInSchool = users
            .Where(u => u.FamilyId == currentFamilyId && u.RemovedAt is null)
            .OrderBy(u => u.Role == UserRole.Manager ? 0 : u.Role == UserRole.Teacher ? 1 : 2)
            .ThenBy(u => u.DisplayName ?? u.Username)
            .ToList();
        // Removed rows sort only by name, with no role grouping; a row with a null DisplayName and
        // Username "zoe" sorts as "zoe".
        var removedInSchool = users
            .Where(u => u.FamilyId == currentFamilyId && u.RemovedAt is not null)
            .OrderBy(u => u.DisplayName ?? u.Username)
            .ToList();

        // Both lists and MemberCount are replaced inside one callback on the UI thread; if
        // TryEnqueue returns false, the lists keep their old contents.
        _ui.TryEnqueue(() =>
        {
            Members.Clear();
            foreach (var member in allInSchool)
            {
                Members.Add(new FamilyMemberItem
                {
                    Member = member,
                    IsCurrentUser = member.Id == currentUserId,
                    CanManage = IsFamilyManager,
                });
            }

            RemovedMembers.Clear();
            foreach (var member in removedInSchool)
            {
                RemovedMembers.Add(new FamilyMemberItem
                {
                    Member = member,
                    IsCurrentUser = member.Id == currentUserId,
                    CanManage = IsFamilyManager,
                });
            }

            // Mirrors Members.Count so that IsEmpty gets a change notification.
            MemberCount = Members.Count;
            OnPropertyChanged(nameof(HasRemovedMembers));
        });
    }
}

/// <summary>
/// One display row for a User: name and role are read live from the wrapped User, while
/// IsCurrentUser and CanManage are fixed when RebuildAsync creates the row.
/// </summary>
public sealed class FamilyMemberItem
{
    public required User Member { get; init; }
    /// <summary>
    /// Unlike the sort key, which falls back only on null, this also falls back to Username for
    /// empty or whitespace names, so a DisplayName of "  " sorts as "  " but shows the username.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Member.DisplayName) ? Member.Username : Member.DisplayName!;
    public UserRole Role => Member.Role;
    public bool IsCurrentUser { get; init; }
    public bool CanManage { get; init; }

    /// <summary>
    /// True only for a manager viewing someone else who is neither a manager nor removed.
    /// </summary>
    public bool CanManageTeacherAccess => CanManage && !IsCurrentUser && Role != UserRole.Manager && !IsRemoved;

    /// <summary>
    /// Roles without a label here, such as Admin and Editor, show their enum name.
    /// </summary>
    public string RoleDisplay => Role switch
    {
        UserRole.Manager => "Family manager",
        UserRole.Teacher => "Teacher",
        UserRole.User    => "Family member",
        _                => Role.ToString(),
    };

    /// <summary>
    /// For the signed-in teacher this gives "Teacher · you".
    /// </summary>
    public string Subtitle => IsCurrentUser
        ? $"{RoleDisplay} · you"
        : RoleDisplay;

    public bool IsRemoved => Member.RemovedAt is not null;

    public string RemovedSubtitle => "Removed · Restorable";
}
