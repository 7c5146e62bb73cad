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

    private ReadingNarrationVm(ReadingNarration narration)
    {
        _has = narration != ReadingNarration.None;
        _isPerfect = narration is ReadingNarration.Zan or ReadingNarration.ZanMore;
        _hasMistakes = narration is ReadingNarration.Zao or ReadingNarration.ZaoMore;
        // Strip BOMs, zero-width characters and sentinel characters from the
        // captured text before it is listed.
        _mistakes = _hasMistakes ? new ObservableCollection<ReadingMistakeVm>(
            narration.Mistakes.Select(m =>
                new ReadingMistakeVm(
                    Cw(m.Text),
                    // The English meaning comes from the database; an empty
                    // meaning hides the column.
                    AlmeBex.Core.Data.ZenDatabase.MeaningFor(
                        Cw(m.Text), m.Tipe, AlmeBex.Core.Data.WordSource.Spoken,
                        IsMisSpeak: m.Tipe == AlmeBex.Core.Data.MistakeTypes.MisSpeak)))) : new();
        _allCorrectText = narration.AllCorrect.Count.ToString();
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
            ? $"Out of {TtsTapTestClassifier.TotalWords} words, you read all " +
              $"{_allCorrectText} correctly at {(int)TtsTapTestClassifier.AlmeBexWpm} WPM."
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
