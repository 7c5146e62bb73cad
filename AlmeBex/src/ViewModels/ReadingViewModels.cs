using System.Collections.ObjectModel;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Display row for one mistake in the reading assessment table: the
/// expected grapheme and its common English meaning ("a" / "ah").
/// </summary>
public sealed record ReadingMistakeVm(string Text, string Meaning)
{
    public bool HasMeaning => !string.IsNullOrWhiteSpace(Meaning);
}

/// <summary>
/// Renders the latest reading assessment on the dashboard — zan→"Great
/// speed!", zao (with the named mistakes listed in a small table),
/// more→"There are more zen readings!".
/// </summary>
public sealed class ReadingNarrationVm
{
    private readonly bool _has;
    private readonly bool _isPerfect;
    private readonly bool _hasMistakes;
    private readonly ObservableCollection<ReadingMistakeVm> _mistakes;
    private readonly string _allCorrectText;

    private readonly int _totalWords;

    public ReadingNarrationVm(ReadingNarration narration, int correctCount, int totalWords)
    {
        _has = narration.HasAnything || narration.IsPerfect;
        _isPerfect = narration.IsPerfect;
        _hasMistakes = narration.HasMistakes;
        _totalWords = totalWords;
        // Strip BOMs, zero-width characters and sentinel characters from the
        // captured text before it is listed.
        _mistakes = _hasMistakes ? new ObservableCollection<ReadingMistakeVm>(
            narration.Mistakes.Select(m =>
                new ReadingMistakeVm(
                    Cw(m.Expected),
                    // The English meaning comes with the mistake; an empty
                    // meaning hides the column.
                    Cw(m.ExpectedGloss)))) : new();
        _allCorrectText = correctCount.ToString();
    }

    /// <summary>True when there is anything to show (hide section otherwise).</summary>
    public bool HasAnything => _has;

    /// <summary>"Great speed!" — zan or zan+more.</summary>
    public bool IsPerfect => _isPerfect;

    /// <summary>Number of words read correctly.</summary>
    public string AllCorrectText => _allCorrectText;

    /// <summary>True when there's genuine trouble to name — zao or zao+more.</summary>
    public bool HasMistakes => _hasMistakes;

    /// <summary>The named mistakes.</summary>
    public ObservableCollection<ReadingMistakeVm> Mistakes => _mistakes;

    public string Heading => _isPerfect
        ? "Great speed!"
        : _hasMistakes ? "Zen Facts:" : "Text to Speech";

    /// <summary>Friendly re-cap of the session.</summary>
    public string Blurb => _isPerfect
        ? "All correct at a great speed!"
        : _hasMistakes
            ? $"Out of {_totalWords} words, you read " +
              $"{_allCorrectText} correctly."
            : $"You read all {_allCorrectText} correctly at a great speed!";

    public string MoreText => "There are more zen readings!";

    public bool HasMore => _has && !_isPerfect && !_hasMistakes;

    /// <summary>Drop UTF-16/UTF-8 BOMs, zero-width chars, and the Core's
    /// no-mistakes / wrong-token sentinel control characters.</summary>
    private static string Cw(string? s) =>
        string.IsNullOrEmpty(s)
            ? ""
            : new string(s.Where(c =>
                    c != '\uFEFF' && c != '﻿' && c != '​' &&
                    c != '⪞' && c != '⪟')
                .ToArray());
}
