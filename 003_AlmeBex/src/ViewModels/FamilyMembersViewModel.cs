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
    private readonly DispatcherQueue _ui;

    public ObservableCollection<FamilyMemberItem> Members { get; } = new();
    public ObservableCollection<FamilyMemberItem> RemovedMembers { get; } = new();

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
        // Must run on the UI thread: the queue captured here is where Rebuild applies its updates
        // to the bound collections.
        _ui = DispatcherQueue.GetForCurrentThread();

        // Any change to either repository list triggers a full rebuild of both displayed lists.
        _users.FamilyMembers.CollectionChanged += (_, _) => OnUsersChanged();
        _users.RemovedMembers.CollectionChanged += (_, _) => OnUsersChanged();
    }

    private void OnUsersChanged() => Rebuild();

    [RelayCommand]
    private async Task Refresh()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Rebuild reads the repository's current lists; no fetch happens here.
            Rebuild();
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

    private void Rebuild()
    {
        var user = _auth.CurrentUser;
        var currentUserId = user?.Id;
        // With no signed-in user this is null, so only members whose SchoolId is also null are
        // listed.
        var currentSchoolId = user?.SchoolId;

        // Managers come first, then teachers, then everyone else, including a null role. Names
        // break ties; ?? skips only null, so an empty FirstName still sorts as empty.
        var allInSchool = _users.FamilyMembers
            .Where(u => u.SchoolId == currentSchoolId)
            .OrderBy(u => u.Role == UserRole.Manager ? 0 : u.Role == UserRole.Teacher ? 1 : 2)
            .ThenBy(u => u.FirstName ?? u.Email ?? u.Id)
            .ToList();
        var removedInSchool = _users.RemovedMembers
            .Where(u => u.SchoolId == currentSchoolId)
            .OrderBy(u => u.FirstName ?? u.Email ?? u.Id)
            .ToList();

        // The lists are built as snapshots on the calling thread, then copied into the bound
        // collections on the UI thread.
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

            // Set after filling, so IsEmpty flips only once the list is complete.
            // HasRemovedMembers is computed, so its change is raised by hand.
            MemberCount = Members.Count;
            OnPropertyChanged(nameof(HasRemovedMembers));
        });
    }
}

public sealed class FamilyMemberItem
{
    public required User Member { get; init; }
    public string DisplayName => string.IsNullOrWhiteSpace(Member.FirstName) ? (Member.Email ?? Member.Id) : Member.FirstName!;
    /// <summary>
    /// A member with no role is treated as an ordinary family member.
    /// </summary>
    public UserRole Role => Member.Role ?? UserRole.User;
    public bool IsCurrentUser { get; init; }
    public bool CanManage { get; init; }

    /// <summary>
    /// Manager actions apply only to other members who are not managers and not removed.
    /// </summary>
    public bool CanManageTeacherAccess => CanManage && !IsCurrentUser && Role != UserRole.Manager && !IsRemoved;

    public string RoleDisplay => Role switch
    {
        UserRole.Manager => "Family manager",
        UserRole.Teacher => "Teacher",
        UserRole.User    => "Family member",
        _                => Role.ToString(),
    };

    public string Subtitle => IsCurrentUser
        ? $"{RoleDisplay} · you"
        : RoleDisplay;

    public bool IsRemoved => Member.RemovedAt is not null;

    public string RemovedSubtitle => "Removed · Restorable";
}
