/*
 * Loads the family's progress for the Home screen and turns it into the trial card, the onboarding
 * checklist and the continue-reading card, then builds the destination tiles. The licence, family
 * members and reading sessions are read in turn, and the checklist state derived from them also
 * drives the step marks and the telemetry of new steps. A failure anywhere in the progress part is
 * logged and leaves the cards as far as they got. The tiles are built after that part, so they
 * appear either way. The small static classes beside the page hold the names, roles and selected
 * profile that Home and its telemetry share.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Onboarding;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Views;

public sealed partial class HomePage
{
    /// <summary>The destinations the Home screen offers, by route; a tile shows once its page is in the app.</summary>
    private static readonly (string Name, Symbol Symbol, string Title, string Body)[] TileSpecs =
    [
        ("CloudLibrary", Symbol.Library, "Library", "Your books, ready to read."),
        ("Dashboard", Symbol.ViewAll, "Dashboard", "This week's reading at a glance."),
        ("SpellingHub", Symbol.Font, "Spelling", "Practise this week's spelling words."),
        ("Listening", Symbol.Volume, "Listening", "Listen to a story and answer questions."),
        ("OralPractice", Symbol.Microphone, "Oral practice", "Talk about a reading with the tutor."),
        ("CompositionHub", Symbol.Edit, "Composition", "Write, photograph and get feedback."),
        ("ExplainWorksheet", Symbol.Document, "Explain worksheet", "Photograph homework and ask for help."),
        ("AskJas", Symbol.Message, "Ask Jas", "Ask the assistant anything."),
    ];

    /// <summary>
    /// Called with the page's services already in place; every await here runs in order, so a slow
    /// licence call delays the checklist and the continue card.
    /// </summary>
    private async Task Load()
    {
        // May be null when no user is signed in; it is passed as it stands to the onboarding
        // store's checks.
        var authId = _auth.CurrentUser?.AuthUserId;
        try
        {
            var licence = await _licence.GetAsync();
            TrialCard.Visibility = licence.Status == LicenseStatuses.Trialing ? Visibility.Visible : Visibility.Collapsed;
            // Without an end date the title keeps whatever text it already had; with one it shows
            // the short local date.
            if (licence.ValidUntil is { } end) TrialTitle.Text = $"Your free trial ends on {end.LocalDateTime:d}.";

            var familyId = await _auth.GetFamilyIdAsync();
            // No family id means an empty member list, so the "add a reader" step counts as not
            // done.
            var members = familyId is { } id ? await _users.GetByFamilyIdAsync(id, default) : [];
            var sessions = await _sessions.GetForFamilyAsync();
            var state = new HomeChecklistState(
                HasReader: members.Any(m => !LicenceState.IsAdult(m)),
                HasReading: sessions.Count > 0,
                HasResult: sessions.Any(s => s.Status == SessionStatus.Completed));
            // Only adults see the checklist, and only while some step is still open and they
            // haven't hidden it.
            var show = IsAdult && !state.IsComplete && !_onboarding.IsChecklistHidden(authId);
            ChecklistCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            VideoLabel.Text = _onboarding.WasVideoShown(authId) ? "Watch the intro video again" : "Watch the intro video";
            ShowStep(Step1Mark, Step1Button, "1", state.HasReader);
            ShowStep(Step2Mark, Step2Button, "2", state.HasReading);
            ShowStep(Step3Mark, Step3Button, "3", state.HasResult);
            ReportNewSteps(authId, state);

            // Only sessions tied to a book count; MaxBy gives null when there are none, which
            // hides the card.
            var last = sessions.Where(s => s.BookId is not null).MaxBy(s => s.StartedAt);
            ContinueCard.Visibility = last is null ? Visibility.Collapsed : Visibility.Visible;
            if (last is not null)
            {
                // The filter above ensures BookId is set here.
                var book = await _books.GetByIdAsync(last.BookId!.Value);
                ContinueBook.Text = book.Title;
                ContinueBook.Tag = book.Id;
                // Counts every session started in the last seven days, with or without a book; a
                // count of 1 gives "1 reading this week", 3 gives "3 readings this week".
                var week = sessions.Count(s => s.StartedAt > DateTimeOffset.UtcNow.AddDays(-7));
                WeekSummary.Text = week == 1 ? "1 reading this week" : $"{week} readings this week";
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Home could not load the family's progress");
        }
        // A spec whose route has no page type is dropped, so e.g. "AskJas" shows only if
        // AlmeBex.Views.AskJasPage or AlmeBex.Views.AskJas exists in this assembly.
        TilesRepeater.ItemsSource = TileSpecs
            .Select(t => (Spec: t, Page: NavigationMap.PageFor(t.Name)))
            .Where(t => t.Page is not null)
            .Select(t => new HomeTile(t.Spec.Name, t.Page!, t.Spec.Symbol, t.Spec.Title, t.Spec.Body))
            .ToList();
    }
}

/// <summary>Adults run the family's account; the checklist and plans are theirs.</summary>
public static class LicenceState
{
    /// <summary>
    /// A null user or any role outside these five counts as not adult.
    /// </summary>
    public static bool IsAdult(User? user) =>
        user?.Role is UserRole.Admin or UserRole.Parent or UserRole.Manager or UserRole.Adult or UserRole.Teacher;
}

public static class TelemetryPageNames
{
    public const string HomePage = "home";
}

public static class TelemetryEvents
{
    public const string ChecklistState = "onboarding.checklist_state";
}

public static class OnboardingAnalytics
{
    /// <summary>
    /// Prefixed to a step name to build a checklist telemetry property, e.g. "completed_read_book".
    /// </summary>
    public const string CompletedPropertyPrefix = "completed_";
    public const string HiddenPropertyPrefix = "hidden_";
}

/// <summary>The Home checklist's actions as telemetry names them.</summary>
public static class OnboardingSteps
{
    public const string WatchVideo = "watch_video";
    public const string AddChild = "add_child";
    public const string ReadBook = "read_book";
    public const string SeeProgress = "see_progress";
}

/// <summary>Property names and values that travel with Home's telemetry.</summary>
public static class RoundTripMetadata
{
    public const string SelectedProfile = "selected_profile";
    public const string AllProfilesValue = "all";
    public const string BookId = "book_id";
    public const string Tile = "tile";
    public const string NoneValue = "none";
}

/// <summary>The reader profile picked in the app; null means all of the family's readers.</summary>
public static class SelectedProfileStore
{
    /// <summary>
    /// Static, so one choice is shared by every page of the app.
    /// </summary>
    public static Guid? SelectedProfileId { get; set; }
}

/// <summary>Route names of the pages the Home tiles open ("CloudLibrary" opens CloudLibraryPage).</summary>
public static class NavigationMap
{
    /// <summary>
    /// Every route maps to a route of the same name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Map { get; } = new Dictionary<string, string>
    {
        ["CloudLibrary"] = "CloudLibrary",
        ["Dashboard"] = "Dashboard",
        ["SpellingHub"] = "SpellingHub",
        ["Listening"] = "Listening",
        ["OralPractice"] = "OralPractice",
        ["CompositionHub"] = "CompositionHub",
        ["ExplainWorksheet"] = "ExplainWorksheet",
        ["AskJas"] = "AskJas",
    };

    /// <summary>The page type a route opens, when the app has it.</summary>
    public static Type? PageFor(string route) =>
        typeof(NavigationMap).Assembly.GetType($"AlmeBex.Views.{route}Page") ?? typeof(NavigationMap).Assembly.GetType($"AlmeBex.Views.{route}");
}
