/*
 * Loads the signed-in user's family members into a reader picker. For the picked reader, it
 * fetches flash-card sessions, game results and test history, builds a list picker from the books
 * those rows name, and splits the picked list's activity into four row collections. LoadAsync
 * leads into LoadReaderAsync, which leads into ShowRows, and the two selection handlers re-enter
 * that chain at the matching step. _suppressReload stays set while a picker is refilled in code,
 * so its change handler does not start a second load.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

public sealed partial class WordListPortfolioViewModel
{
    /// <summary>
    /// These cache the current reader's activity, so switching lists only refilters it in ShowRows
    /// without fetching again.
    /// </summary>
    private IReadOnlyList<FlashcardSession> _cards = [];
    private IReadOnlyList<GameResult> _played = [];
    private IReadOnlyList<WordListTest> _taken = [];

    /// <summary>Fills the reader picker with the family's members, then shows the picked reader's word lists.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var me = _auth.CurrentUser;
            // With no signed-in user the member list is empty, so no reader gets picked and
            // LoadReaderAsync shows the no-lists state.
            var members = me is null ? [] : await _users.GetByFamilyIdAsync(me.FamilyId, CancellationToken.None);
            // Stops OnSelectedReaderChanged from loading while Readers is rebuilt, because the
            // explicit await below does that single load.
            _suppressReload = true;
            Readers.Clear();
            // Members with a RemovedAt value are left out of the picker.
            foreach (var u in members.Where(u => u.RemovedAt is null))
                Readers.Add(new ReaderOption(u.Id, u.DisplayName ?? u.Username, u.Role.ToString()));
            CanPickReader = Readers.Count > 1;
            // Prefers the signed-in user's own entry, else the first member, else null.
            SelectedReader = Readers.FirstOrDefault(r => r.Id == me?.Id) ?? Readers.FirstOrDefault();
            _suppressReload = false;
            await LoadReaderAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The word list report could not be loaded");
            ErrorMessage = "The word list report could not be loaded.";
        }
        finally { IsLoading = false; _suppressReload = false; }
    }

    /// <summary>
    /// The load is not awaited, so its errors surface only through its own catch.
    /// </summary>
    partial void OnSelectedReaderChanged(ReaderOption? value) { if (!_suppressReload) _ = LoadReaderAsync(); }

    partial void OnSelectedListChanged(ListOption? value) { if (!_suppressReload) ShowRows(); }

    /// <summary>Reads the reader's flash-card sessions, games and tests; their word lists fill the list picker.</summary>
    private async Task LoadReaderAsync()
    {
        // Without a reader, the cached activity and the list picker are left as they are.
        if (SelectedReader is not { } reader) { ShowNoLists = true; return; }
        IReadOnlyList<Book> books = [];
        try
        {
            _cards = await _flashcards.QueryAsync(reader.Id, null);
            _played = await _games.QueryAsync(reader.Id, null);
            _taken = await _tests.GetHistoryAsync(reader.Id, null, CancellationToken.None);
            books = await _books.GetForCurrentUserAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The word list activity could not be loaded");
            ErrorMessage = "The word list activity could not be loaded.";
        }
        // Setting SelectedList below would otherwise call ShowRows early, and ShowRows runs once
        // at the end anyway.
        _suppressReload = true;
        var previous = SelectedList?.BookId;
        Lists.Clear();
        // A list is named by a row's title snapshot where one has it (flash-card rows carry none), else by its book.
        foreach (var list in _cards.Select(c => (c.BookId, c.BookTitleSnapshot)).Concat(_played.Select(g => (g.BookId, g.BookTitleSnapshot)))
                     .Concat(_taken.Select(t => (t.BookId, t.BookTitleSnapshot))).Where(b => b.BookId is not null).GroupBy(b => b.BookId!.Value))
            Lists.Add(new ListOption(list.Key, list.Select(b => b.BookTitleSnapshot).FirstOrDefault(t => t is not null)
                ?? books.FirstOrDefault(b => b.Id == list.Key)?.Title ?? ""));
        // Keeps the previously picked book if the new data still has it, else falls back to the
        // first list.
        SelectedList = Lists.FirstOrDefault(l => l.BookId == previous) ?? Lists.FirstOrDefault();
        _suppressReload = false;
        ShowNoLists = Lists.Count == 0;
        ShowRows();
    }

    /// <summary>Shows the picked list's practice sessions, games and tests, newest first.</summary>
    private void ShowRows()
    {
        var book = SelectedList?.BookId;
        PracticeRows.Clear();
        GameRows.Clear();
        RecallPlayRows.Clear();
        TestRows.Clear();
        // DurationMs of 95000 shows as "1:35", and a missing duration leaves DurationText null.
        foreach (var c in _cards.Where(c => c.BookId == book).OrderByDescending(c => c.StartedAt))
            PracticeRows.Add(new() { When = c.StartedAt, WhenText = c.StartedAt.LocalDateTime.ToString("g"), DurationText = c.DurationMs is int ms ? TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss") : null });
        // Games with a Protocol go to the recall rows, and all others go to the card-game rows.
        foreach (var g in _played.Where(g => g.BookId == book).OrderByDescending(g => g.PlayedAt))
            (g.Protocol is null ? GameRows : RecallPlayRows).Add(new() { When = g.PlayedAt, WhenText = g.PlayedAt.LocalDateTime.ToString("g"), MarkText = $"{g.Score}/{g.MaxScore}" });
        foreach (var t in _taken.Where(t => t.BookId == book).OrderByDescending(t => t.TakenAt))
            TestRows.Add(new() { When = t.TakenAt, WhenText = t.TakenAt.LocalDateTime.ToString("g"), MarkText = $"{t.ItemsCorrect}/{t.ItemsTotal}" });
        HasPracticeRows = PracticeRows.Count > 0;
        HasGameRows = GameRows.Count > 0;
        HasRecallPlayRows = RecallPlayRows.Count > 0;
        HasTestRows = TestRows.Count > 0;
        // The empty-activity message shows only when all four row groups are empty.
        ShowNoActivity = !HasPracticeRows && !HasGameRows && !HasRecallPlayRows && !HasTestRows;
    }
}
