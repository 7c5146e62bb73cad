/*
 * Backs a page where the signed-in user accepts a pending family invite. LoadAsync must run first:
 * it reads the current email, fetches pending invites, keeps the first one and fills the bound
 * display properties. AcceptCommand, generated from AcceptAsync, then sends that stored invite's
 * id with the display name, and does nothing if no invite was loaded. Failures in either step are
 * logged and shown through ErrorMessage instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives the Accept Invite page. Uses the signed-in email to find the
/// matching pending invite, and calls <see cref="IAuthService.AcceptInviteAsync"/>
/// to accept it.
/// </summary>
public partial class AcceptInviteViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly IFamilyInviteRepository _invites;
    private readonly ILogger<AcceptInviteViewModel> _logger;
    /// <summary>
    /// Set by LoadAsync and read by AcceptAsync for its Id, so it stays null until a load finds an
    /// invite.
    /// </summary>
    private FamilyInvite? _invite;

    public AcceptInviteViewModel(
        IAuthService auth,
        IFamilyInviteRepository invites,
        ILogger<AcceptInviteViewModel> logger)
    {
        _auth = auth;
        _invites = invites;
        _logger = logger;
    }

    [ObservableProperty]
    private bool hasInvite;

    [ObservableProperty]
    private string? familyName;

    [ObservableProperty]
    private string? roleDisplay;

    [ObservableProperty]
    private string? displayName;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    public bool IsNotBusy => !IsBusy;
    public string? SignedInAs { get; } = null;

    /// <summary>
    /// Generated hook for IsBusy that also raises IsNotBusy, so bindings on the computed property
    /// refresh.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));

    public async Task LoadAsync()
    {
        try
        {
            var email = _auth.CurrentEmail;
            // With no email the method returns quietly, so HasInvite stays false and no
            // ErrorMessage is shown.
            if (string.IsNullOrEmpty(email))
            {
                _logger.LogWarning("Accept-invite page opened without a signed-in user");
                return;
            }

            var pending = await _invites.GetPendingForMeAsync();
            // When several invites are pending, only the first is used.
            _invite = pending.FirstOrDefault();

            if (_invite is null)
            {
                ErrorMessage = $"No pending invite found for {email}. " +
                               "Ask the family owner to resend, or sign up first.";
                return;
            }

            // An empty or null family name falls back to "your family", and any role other than
            // Adult is shown as child.
            FamilyName = _invite.FamilyName is { Length: > 0 } name ? name : "your family";
            RoleDisplay = _invite.Role == UserRole.Adult ? "adult" : "child";
            DisplayName = _auth.CurrentDisplayName;
            HasInvite = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load pending invite");
            ErrorMessage = "Couldn't load your invite. Check your network and try again.";
        }
    }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        if (_invite is null) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A null DisplayName is sent as an empty string.
            await _auth.AcceptInviteAsync(_invite.Id, DisplayName ?? string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to accept invite {InviteId}", _invite.Id);
            ErrorMessage = "Accept failed. The invite may have expired \u2014 ask for a fresh one.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
