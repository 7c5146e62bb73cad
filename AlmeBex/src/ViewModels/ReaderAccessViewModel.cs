using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.ViewModels;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels
{
    /// <summary>
    /// The reader's "Teaching relationships" management page: per-teacher request status, approve /
    /// decline an inbound teacher request, withdraw an outbound request, end an approved link, plus a
    /// name/email invite box.
    /// </summary>
    public partial class ReaderAccessViewModel : ObservableObject
    {
        /// <summary>
        /// Every change to Teachers adds a count update to the UI queue. TeacherCount can trail the
        /// collection until that update runs.
        /// </summary>
        private readonly IReaderAccessGrantRepository _grants;
        private readonly IAuthService _auth;
        // The grant-teacher email goes through the authenticated
        // send-teacher-grant-email Edge Function.
        private readonly EdgeFunctionClient _edgeFn;
        private readonly ILogger<ReaderAccessViewModel> _logger;
        private readonly DispatcherQueue _ui;
        public ObservableCollection<ReaderTeacherItem> Teachers { get; } = new ObservableCollection<ReaderTeacherItem>();

        [ObservableProperty] private string readerName;
        /// <summary>
        /// IsEmpty reads both IsBusy and TeacherCount, so each one notifies it. Otherwise the empty
        /// state would miss a change in either.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private bool isBusy;
        [ObservableProperty] private string errorMessage;
        [ObservableProperty] private string statusMessage;
        [ObservableProperty] private string inviteEmail;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private int teacherCount;
        /// <summary>
        /// The page is not reported as empty while a load or action is in progress, even if the
        /// list is briefly empty.
        /// </summary>
        public bool IsEmpty => !IsBusy && TeacherCount == 0;
        public bool CanManage => true;  // this page is only reachable from Settings, so the reader is current

        public ReaderAccessViewModel(
            IReaderAccessGrantRepository grants, IAuthService auth,
            EdgeFunctionClient edgeFn, ILogger<ReaderAccessViewModel> logger)
        {
            _grants = grants; _auth = auth; _edgeFn = edgeFn; _logger = logger;
            // This subscription runs before _ui is assigned. That works only because nothing
            // changes Teachers inside the constructor; an event raised here would find _ui still
            // null.
            Teachers.CollectionChanged += (_, _) => OnGrantsChanged();
            // Capture the UI DispatcherQueue now (constructed on the UI thread) and
            // marshal later property sets onto the UI thread.
            _ui = DispatcherQueue.GetForCurrentThread();
        }

        /// <summary>Keep the teacher count (and so IsEmpty) in step with the list, on the UI thread.</summary>
        private void OnGrantsChanged() => _ui.TryEnqueue(() => TeacherCount = Teachers.Count);

        /// <summary>Nav param accepted for API parity (the page takes the signed-in reader from auth).</summary>
        public void Initialize(ReaderAccessRequest request) { }

        /// <summary>Run a link mutation behind the busy guard, then reload the list from the source.</summary>
        private async Task DoLink(Func<Task> action, string successMessage, string logMessage)
        {
            // An exception from the action or the reload is logged, and its message is shown. It
            // never reaches the caller, and IsBusy always resets.
            try
            {
                // Both messages are cleared first, so text from an earlier action does not stay
                // next to this one's result.
                IsBusy = true; ErrorMessage = null; StatusMessage = null;
                await action();
                // The success text is set before the reload. If the reload throws, this text stays
                // shown next to the reload's error.
                StatusMessage = successMessage;
                await Refresh();
            }
            catch (Exception ex) { _logger.LogWarning(ex, logMessage); ErrorMessage = ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>Loads the signed-in reader's teachers.</summary>
        public async Task LoadAsync()
        {
            try
            {
                IsBusy = true; ErrorMessage = null;
                await Refresh();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to load reader teachers"); ErrorMessage = ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>Reloads the teacher list from the grants.</summary>
        private async Task Refresh()
        {
            if (_auth.CurrentUserId is not { } readerId) return;
            var links = await _grants.ListReaderTeachersAsync(readerId);
            var now = DateTimeOffset.UtcNow;
            _ui.TryEnqueue(() =>
            {
                Teachers.Clear();
                foreach (var link in links) Teachers.Add(new ReaderTeacherItem(link, now));
            });
        }

        /// <summary>Invites the teacher registered under <see cref="InviteEmail"/> to see the reader's work.</summary>
        [RelayCommand]
        private Task RequestAccessAsync()
        {
            if (_auth.CurrentUserId is not { } readerId || string.IsNullOrWhiteSpace(InviteEmail)) return Task.CompletedTask;
            var email = InviteEmail.Trim();
            return DoLink(async () => { await _grants.InviteTeacherAsync(readerId, email); InviteEmail = string.Empty; },
                $"Invite sent to {email}.", "Failed to invite a teacher");
        }

        public Task DeclineAsync(ReaderTeacherItem item) =>
            DoLink(() => _grants.DeclineAsync(item.GrantId), "Invite declined.", "Failed to decline a teacher request");

        public Task WithdrawAsync(ReaderTeacherItem item) =>
            DoLink(() => _grants.WithdrawAsync(item.GrantId), "Request withdrawn.", "Failed to withdraw an access request");

        public Task RevokeAsync(ReaderTeacherItem item) =>
            DoLink(() => _grants.RevokeAsync(item.GrantId), "Access ended.", "Failed to end a teacher link");

        /// <summary>
        /// Result of the send-teacher-grant-email Edge Function: how many emails went out and how many failed.
        /// </summary>
        private sealed record SendTeacherGrantEmailResponse(bool Ok, int Sent, int Failed) { }
    }

    /// <summary>One teacher the reader is connected to (or the inbound request): name + email + the mutations the current state allows.</summary>
    public sealed class ReaderTeacherItem
    {
        /// <summary>
        /// The current time comes from the caller, so rows built in one pass can all be judged at
        /// the same instant.
        /// </summary>
        public ReaderTeacherItem(ReaderTeacherLink link, DateTimeOffset now)
        {
            _link = link;
            // Decide with the given current time, so the display matches what the grant allows at that moment.
            _effective = link.Effective(now);
        }

        private readonly ReaderTeacherLink _link;
        /// <summary>
        /// The effective status is fixed when the row is built. The row does not change as time
        /// passes, so a fresh row is needed to show a later status.
        /// </summary>
        private readonly ReaderAccessGrantStatus _effective;

        public Guid GrantId => _link.GrantId;
        public string DisplayName => _link.DisplayName;
        public string Email => _link.TeacherEmail;
        // A code-only row has no email to show.
        public bool HasEmail => !string.IsNullOrWhiteSpace(_link.TeacherEmail);

        /// <summary>Whether an inbound request can be approved.</summary>
        public bool CanApprove => _link.CanApprove;

        /// <summary>Whether an inbound request can be declined.</summary>
        public bool CanDecline => _link.CanDecline;

        /// <summary>Whether an outbound pending request can be withdrawn.</summary>
        public bool CanWithdraw => _link.CanWithdraw;

        /// <summary>Whether an approved link can be ended.</summary>
        public bool CanRevoke => _link.CanRevoke;

        /// <summary>Whether any action column renders for this row.</summary>
        public bool HasAnyAction => CanApprove || CanDecline || CanWithdraw || CanRevoke;

        /// <summary>
        /// The status shown for the row, taken from the effective status at the given time rather
        /// than the stored one. Pairs with <see cref="StatusDetail"/>, which uses the same effective value.
        /// </summary>
        public string StatusText => _link.StatusText(_effective);

        /// <summary>The secondary note line under the status, empty when there is nothing to add.</summary>
        public string StatusDetail => _link.StatusDetail(_effective);

        /// <summary>
        /// StatusDetail is recomputed from the link on every read.
        /// </summary>
        public bool HasStatusDetail => !string.IsNullOrWhiteSpace(StatusDetail);
    }
}
