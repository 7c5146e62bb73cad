/*
 * Loads the reader's spelling lists and opens the remembered list and section. It then parses the
 * chosen list's pages into sections and builds the word roll from the selected section, leaving
 * out skipped words. Selection moves through the generated change hooks: setting SelectedBook
 * starts LoadBookAsync, and setting SelectedSection rebuilds the words and remembers the choice. A
 * generation counter drops the results of a book load that a newer one has overtaken. Skipping and
 * unskipping swap in new key sets and rebuild the roll, while the mode and flip-letter commands
 * raise events for the host to act on.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Literacy;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Text;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

// The hub's load and start flow: the reader's spelling lists, the chosen list's sections and words,
// the skip list, and the three modes.
public sealed partial class SpellingHubViewModel
{
    private ITextToSpeechService? _tts;
    /// <summary>
    /// Each new spoken word cancels this source, so only the latest word is heard.
    /// </summary>
    private CancellationTokenSource? _speakCts;

    /// <summary>Loads the reader's spelling lists and opens the remembered (else the first) one.</summary>
    public async Task StartSessionAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var books = (await _books.GetForCurrentUserAsync()).Where(b => b.IsSpellingList).ToList();
            Books = new(books);
            HasList = books.Count > 0;
            ShowEmptyState = books.Count == 0;
            // The remembered section index is held until LoadBookAsync applies it once, so only
            // the first load after a start restores it.
            var remembered = _auth.CurrentUserId is { } userId
                ? _selectionMemory.Recall<SpellingSelection>(userId)
                : null;
            _sectionRestore = remembered?.SectionIndex;
            _hasSectionRestore = remembered?.SectionIndex is not null;
            var book = books.FirstOrDefault(b => b.Id == remembered?.BookId) ?? books.FirstOrDefault();
            // Assigning the book already selected raises no change hook, so that book is reloaded
            // directly; any other book, or null, goes through OnSelectedBookChanged.
            if (book == SelectedBook && book is not null) await LoadBookAsync(book);
            else SelectedBook = book;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Spelling hub load failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedBookChanged(Book? value)
    {
        // The load is not awaited; LoadBookAsync catches its own errors and shows them in
        // ErrorMessage.
        if (value is not null) _ = LoadBookAsync(value);
    }

    partial void OnSelectedSectionChanged(SectionOption? value)
    {
        RebuildWords();
        if (value is not null && SelectedBook is { } book && _auth.CurrentUserId is { } userId)
            _selectionMemory.Remember(userId, new SpellingSelection(book.Id, value.SectionIndex));
    }

    private async Task LoadBookAsync(Book book)
    {
        // Each load takes a new number, and after its awaits it keeps its results only if no later
        // load has started, so a slow earlier list cannot overwrite a newer choice.
        var generation = ++_loadBookGeneration;
        try
        {
            var pages = await _pages.GetForBookAsync(book.Id);
            // Pages marked skipped are left out, and the rest are joined one per line in
            // page-number order before parsing.
            var sections = ListText.Parse(string.Join("\n",
                pages.Where(p => !p.Skipped).OrderBy(p => p.PageNumber).Select(p => p.ReferenceText)));
            // Without a skip store or a signed-in reader, an empty ordinal set means nothing is
            // skipped.
            var skipped = _skipped is not null && _auth.CurrentUserId is { } readerId
                ? await _skipped.GetSkippedKeysAsync(readerId, book.Id)
                : new HashSet<string>(StringComparer.Ordinal);
            if (generation != _loadBookGeneration) return;

            _skippedKeys = skipped;
            _sections.Clear();
            _sections.AddRange(sections);
            _listTitles.Seed(book.Id, sections.Select(s => s.DisplayTitle));
            SkippedWords.Clear();
            foreach (var key in skipped)
                SkippedWords.Add(new SkippedWordItem(key, UnskipWordAsync));
            HasSkippedWords = SkippedWords.Count > 0;

            Sections.Clear();
            foreach (var s in sections)
                Sections.Add(new SectionOption
                {
                    Name = string.IsNullOrWhiteSpace(s.Title) ? $"Section {s.Index + 1}" : s.Title,
                    Cards = s.Cards,
                    SectionIndex = s.Index,
                });
            ShowSectionPicker = Sections.Count > 1;
            // If the remembered index no longer matches any section, restore is null and the first
            // section is used.
            var restore = _hasSectionRestore ? Sections.FirstOrDefault(s => s.SectionIndex == _sectionRestore) : null;
            _hasSectionRestore = false;
            var section = restore ?? Sections.FirstOrDefault();
            // As with the book, reselecting the same section raises no hook, so the words are
            // rebuilt directly.
            if (section == SelectedSection) RebuildWords();
            else SelectedSection = section;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Spelling list {BookId} failed to load", book.Id);
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>The selected section's words, less the skipped ones.</summary>
    private void RebuildWords()
    {
        Words.Clear();
        foreach (var card in SelectedSection?.Cards ?? [])
        {
            // Skipped keys are matched against the card text by ordinal comparison.
            if (_skippedKeys.Contains(card.Text)) continue;
            var pinyin = SpellingHubWord.PinyinOf(_pinyin, card);
            // The skip action is null when there is no skip store.
            Words.Add(new SpellingHubWord(card.Text, pinyin, !string.IsNullOrWhiteSpace(pinyin),
                card.English, ShowTranslation && !string.IsNullOrWhiteSpace(card.English),
                _skipped is null ? null : SkipWordAsync)
            {
                SkipIsRequest = !IsAdmin,
                SkipPending = _proposedKeys.Contains(card.Text),
            });
        }
        HasWords = Words.Count > 0;
        ShowNoWords = SelectedSection is not null && Words.Count == 0;
    }

    private async Task SkipWordAsync(SpellingHubWord word)
    {
        if (_skipped is null || SelectedBook is not { } book || _auth.CurrentUserId is not { } readerId) return;
        // A non-admin's skip is saved unapproved and only marked pending; the word stays in the
        // roll.
        await _skipped.SkipAsync(readerId, book.Id, word.WordText, approved: IsAdmin);
        if (!IsAdmin)
        {
            // A new set replaces the old one rather than changing it in place.
            _proposedKeys = new HashSet<string>(_proposedKeys, StringComparer.Ordinal) { word.WordText };
            word.SkipPending = true;
            return;
        }
        _skippedKeys = new HashSet<string>(_skippedKeys, StringComparer.Ordinal) { word.WordText };
        SkippedWords.Add(new SkippedWordItem(word.WordText, UnskipWordAsync));
        HasSkippedWords = true;
        RebuildWords();
    }

    private async Task UnskipWordAsync(SkippedWordItem item)
    {
        if (_skipped is null || SelectedBook is not { } book || _auth.CurrentUserId is not { } readerId) return;
        await _skipped.UnskipAsync(readerId, book.Id, item.WordText);
        var keys = new HashSet<string>(_skippedKeys, StringComparer.Ordinal);
        keys.Remove(item.WordText);
        _skippedKeys = keys;
        SkippedWords.Remove(item);
        HasSkippedWords = SkippedWords.Count > 0;
        RebuildWords();
    }

    [RelayCommand]
    private void StartPractice() => RequestPlay(SpellingMode.Write);

    [RelayCommand]
    private void StartTest() => RequestPlay(SpellingMode.Test);

    [RelayCommand]
    private void StartSayRepeat() => RequestPlay(SpellingMode.SayRepeat);

    /// <summary>Opens the b/d practice on the mirror-image letters of the section's words (b and d when they have none).</summary>
    [RelayCommand]
    private void OpenFlipFixers()
    {
        // Collects each distinct lowercase letter whose Flip partner differs from the letter
        // itself; if there are none, b and d are sent instead.
        var letters = Words.SelectMany(w => w.WordText.ToLowerInvariant()).Where(c => Flip.Partner(c) != c).Distinct().ToList();
        FlipFixersRequested?.Invoke(this, new FlipFixerRequest(letters.Count > 0 ? letters : ['b', 'd']));
    }

    private void RequestPlay(SpellingMode mode)
    {
        if (!AreModesEnabled || SelectedBook is not { } book) return;
        // Speech is stopped before play is requested.
        StopSpeaking();
        PracticeRequested?.Invoke(this, new SpellingPlayRequest(mode, book.Id, SelectedSection!.SectionIndex,
            book.Language, SelectedSection.Name, ReaderAuthUserId: _auth.CurrentAuthUserId));
    }

    /// <summary>Says a roll card's word aloud in the list's language.</summary>
    public async Task ShareWordAsync(SpellingHubWord word)
    {
        if (_tts is not { IsSupported: true } tts) return;
        // Cancels the previous word's speech; that call's OperationCanceledException is swallowed
        // below.
        _speakCts?.Cancel();
        var cts = _speakCts = new CancellationTokenSource();
        try
        {
            var language = SelectedBook?.Language ?? "";
            var voices = await tts.GetVoicesAsync(cts.Token);
            // Prefers a voice whose language tag starts with the list's language, so "zh" matches
            // "zh-CN"; an empty language falls through to the first voice.
            var voice = voices.FirstOrDefault(v => language.Length > 0 && v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase))
                ?? voices.FirstOrDefault();
            if (voice is not null)
                await tts.SpeakAsync(word.WordText, voice.Id, 1.0, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Speaking a spelling word failed");
        }
    }
}
