using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// "Who can see my reading": the teachers the signed-in reader is connected to, the requests still
/// waiting, and the reader's side of connecting — what to give a teacher, and accepting a teacher's
/// request by the address the teacher gave.
/// </summary>
public partial class TeacherReadersViewModel : ObservableObject
{
    private readonly IReaderAccessGrantRepository _grants;
    private readonly IAuthService _auth;
    private readonly ILogger<TeacherReadersViewModel> _logger;

    public TeacherReadersViewModel(IReaderAccessGrantRepository grants, IAuthService auth, ILogger<TeacherReadersViewModel> logger)
    {
        _grants = grants;
        _auth = auth;
        _logger = logger;
    }

    public ObservableCollection<GrantedReaderItem> GrantedReaders { get; } = [];

    public ObservableCollection<TeacherInviteItem> UnacceptedInvites { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreateInvite), nameof(CanAcceptInvite))]
    private bool isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? errorMessage;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>What the reader gives a teacher: the account's address, which the teacher enters to ask for access.</summary>
    [ObservableProperty]
    private string defaultIdPhrase = string.Empty;

    [ObservableProperty]
    private bool isReadyVisible;

    [ObservableProperty]
    private string createInviteStatus = string.Empty;

    public bool CanCreateInvite => !IsLoading && !string.IsNullOrEmpty(_auth.CurrentEmail);

    /// <summary>The address of the teacher whose request the reader accepts.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAcceptInvite))]
    private string acceptCode = string.Empty;

    public bool CanAcceptInvite => !IsLoading && !string.IsNullOrWhiteSpace(AcceptCode);

    public bool HasPending => UnacceptedInvites.Count > 0;

    public bool PendingEmptyVisible => UnacceptedInvites.Count == 0;

    /// <summary>Reloads the connected teachers and the waiting requests.</summary>
    public async Task LoadAsync()
    {
        if (_auth.CurrentUserId is not { } readerId) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var links = await _grants.ListReaderTeachersAsync(readerId);
            GrantedReaders.Clear();
            foreach (var link in links) GrantedReaders.Add(new GrantedReaderItem(link, now));

            var grants = await _grants.ListForReaderAsync(readerId);
            UnacceptedInvites.Clear();
            foreach (var grant in grants.Where(g => g.IsPending && (g.ExpiresAt == default || g.ExpiresAt > now)))
                UnacceptedInvites.Add(new TeacherInviteItem(grant));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loading the reader's teachers failed");
            ErrorMessage = "Couldn't load your teachers. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasPending));
            OnPropertyChanged(nameof(PendingEmptyVisible));
        }
    }

    /// <summary>Shows what to give a teacher.</summary>
    public void CreateInviteClick()
    {
        DefaultIdPhrase = _auth.CurrentEmail ?? string.Empty;
        IsReadyVisible = DefaultIdPhrase.Length > 0;
        CreateInviteStatus = IsReadyVisible
            ? "Give your teacher this address. Their request shows up below for you to accept."
            : "Sign in to invite a teacher.";
    }

    /// <summary>Accepts the waiting request of the teacher whose address was typed.</summary>
    public async void AcceptInviteClick()
    {
        var code = AcceptCode.Trim();
        var invite = UnacceptedInvites.FirstOrDefault(i => i.CanDecline
            && string.Equals(i.DisplayName, code, StringComparison.OrdinalIgnoreCase));
        if (invite is null)
        {
            ErrorMessage = "No teacher request matches that. Check it with your teacher.";
            return;
        }
        await RunAsync(() => _grants.ApproveRequestAsync(invite.InviteId), "Couldn't accept that request.");
        AcceptCode = string.Empty;
    }

    public Task DeclineInviteAsync(Guid inviteId) =>
        RunAsync(() => _grants.DeclineAsync(inviteId), "Couldn't decline that request.");

    public Task RemoveInviteAsync(Guid inviteId) =>
        RunAsync(() => _grants.WithdrawAsync(inviteId), "Couldn't take that invite back.");

    private async Task RunAsync(Func<Task> action, string failure)
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A reader access change failed");
            ErrorMessage = failure;
        }
        finally
        {
            IsLoading = false;
        }
        await LoadAsync();
    }
}

/// <summary>A teacher who can see the reader's work.</summary>
public sealed class GrantedReaderItem(ReaderTeacherLink link, DateTimeOffset now)
{
    private readonly ReaderAccessGrantStatus _effective = link.Effective(now);

    public string Name => link.DisplayName;

    public string ResultLine => link.StatusText(_effective);

    public string StateLine => link.StatusDetail(_effective);

    public string ParallelLine => link.TeacherEmail;

    public string? CaptionText => link.Caption;

    public bool CanOpenCaption => !string.IsNullOrWhiteSpace(link.Caption);

    public string ScopePhrase => $"What you wrote for {link.DisplayName}";
}

/// <summary>A request between the reader and a teacher that has not been accepted yet.</summary>
public sealed class TeacherInviteItem(ReaderAccessGrant grant)
{
    public Guid InviteId => grant.Id;

    public string DisplayName => grant.TeacherEmail;

    public string Expiry => grant.ExpiresAt == default ? string.Empty : $"Expires {grant.ExpiresAt.ToLocalTime():d MMM yyyy}";

    /// <summary>Only a teacher's request is the reader's to decline; the reader's own invite is taken back instead.</summary>
    public bool CanDecline => grant.InitiatedBy == ReaderAccessGrantInitiator.Teacher;
}
