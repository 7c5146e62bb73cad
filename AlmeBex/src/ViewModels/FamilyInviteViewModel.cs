using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>
/// Family-invite flow: a signed-in owner creates and copies an invite that seats its
/// recipient in their Reader Community at the chosen role; also lists the owner's
/// outstanding invites and can revoke them.
/// The Supabase client + session token live in <see cref="IAuthService"/>; this VM only
/// adds the family-management calls on top.
/// </summary>
public partial class FamilyInviteViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly IFamilyInviteRepository _invites;
    private readonly EdgeFunctionClient _edgeFn;
    private readonly ILogger<FamilyInviteViewModel> _logger;
    private readonly DispatcherQueue _ui;

    // Parent | Student | Adult — index order matches InviteRoleIndex (Student by default).
    private static readonly UserRole[] RoleValues =
        new[] { UserRole.Parent, UserRole.Student, UserRole.Adult };

    /// <summary>
    /// Same order as RoleValues, so a picker's selected index maps straight to InviteRoleIndex.
    /// </summary>
    public string[] RoleLabels { get; } =
        RoleValues.Select(role => role.ToString()).ToArray();

    // --- "Send to email" ---

    [ObservableProperty]
    private string inviteEmail = "";

    /// <summary>
    /// Index 1 is Student in RoleValues.
    /// </summary>
    [ObservableProperty]
    private int inviteRoleIndex = 1;    // Student by default

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string inviteResultMessage = "";

    public bool HasStatusMessage => !string.IsNullOrEmpty(InviteResultMessage);

    // --- Outstanding invites (owner's). Bindable Outstanding list + HasOutstanding for empty-state. ---

    public ObservableCollection<FamilyInvite> Outstanding { get; }

    [ObservableProperty]
    private bool isLoadingInvites;

    public bool HasOutstanding => Outstanding.Count > 0;

    // --- "Generate a code": create an invite, show its short code for the invitee ---

    [ObservableProperty]
    private string generatedCode = "";

    [ObservableProperty]
    private string generatedFor = "";

    [ObservableProperty]
    private string copyConfirmation = "";

    // --- Busy / error ---

    [ObservableProperty]
    private bool isBusy;

    public bool IsNotBusy => !IsBusy;

    [ObservableProperty]
    private string errorMessage = "";

    public FamilyInviteViewModel(
        IAuthService auth,
        IFamilyInviteRepository invites,
        EdgeFunctionClient edgeFn,
        ILogger<FamilyInviteViewModel> logger)
    {
        _auth = auth;
        _invites = invites;
        _edgeFn = edgeFn;
        _logger = logger;
        _ui = DispatcherQueue.GetForCurrentThread();
        Outstanding = new ObservableCollection<FamilyInvite>();
        // Clear and each Add raise this, so HasOutstanding tracks every change.
        Outstanding.CollectionChanged += (_, _) => OnInvitesChanged();
    }

    private void OnInvitesChanged()
    {
        // Notify bindable HasOutstanding whenever the list changes.
        OnPropertyChanged(nameof(HasOutstanding));
    }

    partial void OnGeneratedCodeChanged(string value)
    {
        // A new code invalidates any earlier "copied" message.
        CopyConfirmation = "";
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNotBusy));
        // Each command's CanExecute reads IsNotBusy, so it must be re-queried whenever IsBusy
        // flips.
        LoadOutstandingCommand.NotifyCanExecuteChanged();
        SendEmailInviteCommand.NotifyCanExecuteChanged();
        GenerateReaderCodeCommand.NotifyCanExecuteChanged();
        GenerateParentCodeCommand.NotifyCanExecuteChanged();
    }

    // --- Send to email ---

    // Send an invite by e-mail for the chosen role.
    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task SendEmailInviteAsync()
    {
        // The command's CanExecute checks only busy state, so a blank or @-less address is
        // rejected here, silently.
        if (!CanSendEmailInvite()) return;
        // An index outside 0..2, such as -1 when nothing is selected, sends nothing and shows no
        // message.
        if (InviteRoleIndex < 0 || InviteRoleIndex >= RoleValues.Length) return;
        var role = RoleValues[InviteRoleIndex];
        try
        {
            var response = await _edgeFn.InviteDependantAsync(new InviteDependantRequest(
                EmailInvite: InviteEmail,
                IntendedRole: role));
            InviteResultMessage = response.Ok
                ? $"Invite e-mail sent to {InviteEmail}."
                : "Sorry — that e‑mail could not be used for an invite.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send the invite e-mail");
            InviteResultMessage = "Sorry — the invite could not be sent. Check your connection and try again.";
        }
    }

    // Shape check only; the endpoint does the authoritative validation.
    private bool CanSendEmailInvite() =>
        IsNotBusy &&
        !string.IsNullOrWhiteSpace(InviteEmail) &&
        InviteEmail.Contains('@');

    // --- Outstanding invites (load + revoke). ---

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task LoadOutstandingAsync()
    {
        IsLoadingInvites = true;
        try
        {
            var loaded = await _invites.ListForCurrentFamilyAsync();
            // Cleared only after the fetch returns, so the old rows stay visible while loading.
            Outstanding.Clear();
            foreach (var i in loaded) Outstanding.Add(i);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load outstanding invites");
            // After a failure the list is emptied, so HasOutstanding shows the empty state.
            Outstanding.Clear();
        }
        finally
        {
            IsLoadingInvites = false;
        }
    }

    public async Task RevokeAsync(FamilyInvite invite)
    {
        // The row leaves the list only once the revoke succeeded; a failure keeps it there.
        try { await _auth.RevokeInviteAsync(invite.Id); Outstanding.Remove(invite); }
        catch (Exception ex) { _logger.LogError(ex, "Failed to revoke invite {Id}", invite.Id); }
    }

    // --- "Generate a code": create an invite and surface its short code. ---

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private Task GenerateReaderCodeAsync()
    {
        return GenerateCodeAsync(UserRole.Student);
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private Task GenerateParentCodeAsync()
    {
        return GenerateCodeAsync(UserRole.Parent);
    }

    private async Task GenerateCodeAsync(UserRole role)
    {
        // Guards against overlapping calls in addition to CanExecute.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = "";
        CopyConfirmation = "";
        // An exception from the call is not caught here, but finally still clears IsBusy so the
        // commands re-enable.
        try
        {
            var response = await _edgeFn.InviteDependantAsync(new InviteDependantRequest(
                IntendedRole: role));
            if (response.Ok)
            {
                // A missing code becomes empty, which CopyCode then ignores.
                GeneratedCode = response.InviteCode ?? "";
                GeneratedFor = role == UserRole.Parent ? "Parent PIN code" : "Reader Community code";
                // Refresh outstanding so the just-generated code also appears in the owner's list.
                _ = LoadOutstandingAsync();
            }
            else
            {
                // A failed attempt clears the previous code so it is not mistaken for a new one.
                GeneratedCode = "";
                GeneratedFor = "";
                ErrorMessage = "Sorry — a code could not be generated. Try again.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// No CanExecute, so this stays enabled while busy; the empty-code check covers that.
    /// </summary>
    [RelayCommand]
    private void CopyCode()
    {
        if (string.IsNullOrEmpty(GeneratedCode)) return;
        var dp = new DataPackage();
        dp.SetText(GeneratedCode);
        Clipboard.SetContent(dp);
        CopyConfirmation = "Code copied to clipboard.";
    }

    /// <summary>Hands the generated code to the share sheet as a short text file.</summary>
    [RelayCommand]
    private async Task ShareCodeAsync()
    {
        if (string.IsNullOrEmpty(GeneratedCode)) return;
        var text = $"Join our family on AlmeBex with the code {GeneratedCode}.";
        await Views.ShareExportService.ShareBytesAsync(System.Text.Encoding.UTF8.GetBytes(text),
            Views.ShareExportService.BuildSafeFileName(Views.ShareExportService.AlmeBexBrand, "family-code", "txt"), GeneratedFor, text);
        InviteResultMessage = "Code shared.";
    }

    // Copy an outstanding row's share link or, failing that, its code.
    public void CopyInviteLink(FamilyInvite invite)
    {
        // Only pending invites can be copied.
        if (invite.Status != "pending") return;
        // The invite's token is what the invitee enters; nothing is copied when it is empty.
        var text = invite.Token;
        if (string.IsNullOrEmpty(text)) return;
        var dp = new DataPackage();
        dp.SetText(text);
        Clipboard.SetContent(dp);
    }

    private sealed record SendInviteResponse(bool Ok);
}
