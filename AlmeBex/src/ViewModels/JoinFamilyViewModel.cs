/*
 * Collects an invite code and display name and asks the auth service to join the signed-in user to
 * a family, showing progress through IsBusy and failures through ErrorMessage. The Join command
 * names IsNotBusy as its CanExecute condition, which is derived from IsBusy.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.ViewModels;

/// <summary>
/// Code-entry flow for a signed-in user to join a family. Sends the entered code
/// (and display name) to the auth service.
/// </summary>
public partial class JoinFamilyViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly ILogger<JoinFamilyViewModel> _logger;

    [ObservableProperty]
    private string code = string.Empty;

    [ObservableProperty]
    private string displayName = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    public JoinFamilyViewModel(IAuthService auth, ILogger<JoinFamilyViewModel> logger)
    {
        _auth = auth;
        _logger = logger;
    }

    public bool IsNotBusy => !IsBusy;

    public string SignedInAs => _auth.CurrentUserId.ToString();

    /// <summary>
    /// Raises the change for IsNotBusy so bindings to that derived property refresh whenever IsBusy
    /// changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task JoinAsync()
    {
        ErrorMessage = null;
        // A whitespace-only code such as "   " trims to length 0, shows the prompt and never
        // reaches the service.
        var trimmed = Code.Trim();
        if (trimmed.Length == 0)
        {
            ErrorMessage = "Enter the invite code your family member shared.";
            return;
        }

        IsBusy = true;
        try
        {
            // DisplayName is sent untrimmed, and CancellationToken.None means nothing here can
            // cancel the call.
            await _auth.JoinFamilyAsync(trimmed, DisplayName, CancellationToken.None);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("JoinFamilyViewModel.JoinAsync: joined family");
            }
        }
        catch (Exception ex)
        {
            // The exception's message is shown to the user as is.
            ErrorMessage = ex.Message;
            _logger.LogWarning(ex, "JoinFamilyViewModel.JoinAsync: {Message}", ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so the form becomes usable again for a retry.
            IsBusy = false;
        }
    }
}
