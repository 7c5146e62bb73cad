using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Store;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.ViewModels;

/// <summary>What the shell's badges, banners and account block show, read from the services.</summary>
public partial class ShellViewModel
{
    /// <summary>A trial shows its ending banner in its last days.</summary>
    private static readonly TimeSpan TrialEndingWindow = TimeSpan.FromDays(3);

    private bool _termListDismissed;

    /// <summary>The days of the last month on which the family read.</summary>
    [ObservableProperty]
    private IReadOnlyList<DateOnly> readingDates = [];

    private ILogger Log => _services.GetRequiredService<ILogger<ShellViewModel>>();

    /// <summary>Unfinished takes kept for recovery plus the analyses still running.</summary>
    private int RenderUnfinishedRecordings()
    {
        if (_analyses is null && _services.GetService<IReadingAnalysisRegistry>() is { } analyses)
        {
            _analyses = analyses;
            _analyses.Changed += RefreshUnfinishedRecordings;
        }
        _recordings ??= _services.GetService<IUnfinishedRecordingStore>();
        var takes = _recordings is { Folder: { } folder } && Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Count() : 0;
        return takes + (_analyses?.Active.Count ?? 0);
    }

    /// <summary>The unread count as last read; a fresh read is started and lands when it is back.</summary>
    private int RenderPackState()
    {
        _notifications ??= _services.GetService<INotificationRepository>();
        if (_notifications is { } notifications) _ = ReadUnreadAsync(notifications);
        return UnreadNotificationCount;
    }

    private async Task ReadUnreadAsync(INotificationRepository notifications)
    {
        try
        {
            var unread = await notifications.GetUnreadCountAsync();
            _ui.TryEnqueue(() => UnreadNotificationCount = unread);
        }
        catch (Exception e)
        {
            Log.LogDebug(e, "Unread count not read");
        }
    }

    /// <summary>An example preview that lapsed offers the trial; a trial in its last days offers the plans.</summary>
    private void RenderTrialEnding()
    {
        if (_services.GetService<AlmeBex.Services.ExamplePreviewTracker>() is { } preview)
        {
            WatchForPreviewLapse(preview);
            if (preview.ShouldShowWelcomeOffer())
            {
                PublishExamplePreview(preview.HasSpent);
                return;
            }
        }
        _ = RenderLicenceEndingAsync();
    }

    private async Task RenderLicenceEndingAsync()
    {
        try
        {
            var licence = await _services.GetRequiredService<ILicenseService>().GetAsync();
            if (licence.Status != LicenseStatuses.Trialing || licence.ValidUntil is not { } end || end - DateTimeOffset.UtcNow > TrialEndingWindow)
                return;
            var notice = new TrialEndingNotice(end, TrialConversionRoute.Web)
            {
                Title = "Your free trial is ending",
                Message = $"The trial ends on {end.LocalDateTime:d}. Choose a plan to keep reading.",
            };
            _ui.TryEnqueue(() =>
            {
                TrialEnding = notice;
                TrialEndingTier = licence.Tier ?? "";
                TrialEndingTitle = notice.Title;
                TrialEndingMessage = notice.Message;
                HasTrialEnding = true;
            });
        }
        catch (Exception e)
        {
            Log.LogDebug(e, "Trial end not read");
        }
    }

    private void RenderTermListNudge() => _ = RenderTermListNudgeAsync();

    private void RefreshTermListNudge()
    {
        _termListDismissed = true;
        HasTermListNudge = false;
    }

    /// <summary>A family that reads but keeps no word list is nudged to start one, until it dismisses the nudge.</summary>
    private async Task RenderTermListNudgeAsync()
    {
        try
        {
            var books = await _services.GetRequiredService<IBookRepository>().GetForCurrentUserAsync();
            var due = !_termListDismissed && books.Count > 0 && !books.Any(b => b.IsListLike);
            _ui.TryEnqueue(() => HasTermListNudge = due);
        }
        catch (Exception e)
        {
            Log.LogDebug(e, "Word lists not read");
        }
    }

    private async Task LoadReadingDatesAsync()
    {
        try
        {
            var sessions = await _services.GetRequiredService<ISessionRepository>().GetForFamilyAsync(DateTimeOffset.UtcNow.AddDays(-31));
            var dates = sessions.Select(s => DateOnly.FromDateTime(s.StartedAt.LocalDateTime)).Distinct().Order().ToList();
            _ui.TryEnqueue(() => ReadingDates = dates);
        }
        catch (Exception e)
        {
            Log.LogDebug(e, "Reading dates not read");
        }
    }

    /// <summary>The account block: the signed-in email and the name the family goes by.</summary>
    private async Task LoadProfileAsync()
    {
        _users ??= _services.GetService<IUserRepository>();
        var email = _services.GetService<IAuthService>()?.CurrentEmail;
        _ui.TryEnqueue(() => UserEmail = email);
        try
        {
            var name = _users is null ? null : await _users.GetNameAsync(default);
            _ui.TryEnqueue(() => FamilyName = name);
        }
        catch (Exception e)
        {
            Log.LogDebug(e, "Family name not read");
        }
    }
}

/// <summary>The spend-cap notices as the shell shows them.</summary>
public static class AiFallbackNotices
{
    extension(AiFallbackNotice notice)
    {
        public string Message => notice.Task switch
        {
            AiFallbackTask.Transcription => $"Speech is recognised by {notice.EngineName} for now.",
            AiFallbackTask.Ocr => $"Pages are read by {notice.EngineName} for now.",
            AiFallbackTask.Translation => $"Translations come from {notice.EngineName} for now.",
            _ => $"Feedback comes from {notice.EngineName} for now.",
        } + (notice.ResetsAt is { } reset ? $" The AI coach is back on {reset.LocalDateTime:g}." : "");
    }

    extension(IAiSpendCapState state)
    {
        /// <summary>The latest notice's text, until it is cleared.</summary>
        public string? Pending => state.Latest?.Message;

        /// <summary>Passes each notice on while the handler's owner is alive.</summary>
        public void SubscribeWeakly(Action<AiFallbackNotice> handler)
        {
            var owner = new WeakReference(handler.Target);
            var method = handler.Method;
            EventHandler<AiFallbackNotice>? hook = null;
            hook = (_, notice) =>
            {
                if (owner.Target is { } target) method.Invoke(target, [notice]);
                else state.Announced -= hook;
            };
            state.Announced += hook;
        }
    }
}
