/*
 * Groups small types for scheduling spelling practice; only the cadence and the session summary
 * refer to another of them, SpellingMode. The date holder turns a picked day into an end-of-day
 * moment, the cadence decides what to practise next, and the parser holds month names and text
 * patterns.
 */
using System.Text.RegularExpressions;

namespace AlmeBex.Core.Spelling;

public readonly record struct ReadingSessionStamp(
    Guid SessionId,
    Guid UserId,
    Guid? BookId,
    DateTimeOffset StartedAt);

public static class SayRepeatReadingLink
{
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(30);
}

public sealed class SectionTestDateValue
{
    /// <summary>
    /// Picked dates stand for their last second, 23:59:59.
    /// </summary>
    private static readonly TimeOnly s_endOfDay = new(23, 59, 59);
    private readonly TimeZoneInfo m_zone;
    private DateOnly? m_date;

    public SectionTestDateValue(DateOnly? initial, TimeZoneInfo? zone = null)
    {
        m_zone = zone ?? TimeZoneInfo.Local;
        Current = initial;
    }

    public DateOnly? Current
    {
        get => m_date;
        private set => m_date = value;
    }

    /// <summary>
    /// The offset is the one the zone has at that moment, so a date in summer time gets the summer
    /// offset; null when no date is held.
    /// </summary>
    public DateTimeOffset? PickerValue =>
        Current is { } date
            ? new DateTimeOffset(date.ToDateTime(s_endOfDay), m_zone.GetUtcOffset(date.ToDateTime(s_endOfDay)))
            : null;

    /// <summary>Takes <paramref name="value"/> as the date; false when that date is already held.</summary>
    public bool CommitLocal(DateOnly? value)
    {
        // Equal values, both null included, change nothing and report false.
        if (value == Current)
            return false;
        Current = value;
        return true;
    }
}

public sealed record SpellingListCadence(
    int WriteDone,
    int SayRepeatDone,
    int TestDone,
    int Target)
{
    /// <summary>
    /// A target of zero or less never counts as complete.
    /// </summary>
    public bool IsComplete => Target > 0
        && WriteDone >= Target
        && SayRepeatDone >= Target
        && TestDone >= Target;

    public SpellingMode? NextSuggested
    {
        get
        {
            // Modes are suggested in the order Write, SayRepeat, Test; with Write 2, SayRepeat 1,
            // Test 0 and target 2, the suggestion is SayRepeat.
            if (Target <= 0 || IsComplete)
                return null;
            if (WriteDone < Target)
                return SpellingMode.Write;
            if (SayRepeatDone < Target)
                return SpellingMode.SayRepeat;
            return SpellingMode.Test;
        }
    }
}

public sealed record SpellingSessionSummary(
    SpellingMode Mode,
    DateTimeOffset? CompletedAt);

public static class SpellingDateParser
{
    /// <summary>
    /// Ukrainian month names in the genitive form, mapped to 1–12, matched ignoring case.
    /// </summary>
    private static readonly Dictionary<string, int> s_months = new(StringComparer.OrdinalIgnoreCase)
    {
        ["січня"] = 1,
        ["лютого"] = 2,
        ["березня"] = 3,
        ["квітня"] = 4,
        ["травня"] = 5,
        ["червня"] = 6,
        ["липня"] = 7,
        ["серпня"] = 8,
        ["вересня"] = 9,
        ["жовтня"] = 10,
        ["листопада"] = 11,
        ["грудня"] = 12
    };

    /// <summary>
    /// Day, then month, as numbers joined by a dot, dash, slash or space, with an optional
    /// four-digit year and trailing dot.
    /// </summary>
    private static readonly Regex s_digit = new(@"^(?<d>\d{1,2})[.\-/\s](?<m>\d{1,2})(?:[.\-/\s](?<y>\d{4}))?\.?$", RegexOptions.Compiled);
    private static readonly Regex s_monthName = new(@"^(?<d>\d{1,2})\s+(?<m>[\p{L}]+)(?:\s+(?<y>\d{4}))?\.?$", RegexOptions.Compiled);
    /// <summary>
    /// Month first, then the day, around a slash with optional spaces.
    /// </summary>
    private static readonly Regex s_slash = new(@"^(?<m>\d{1,2})\s*/\s*(?<d>\d{1,2})(?:[.\-/\s](?<y>\d{4}))?\.?$", RegexOptions.Compiled);
    /// <summary>
    /// Not anchored, so it finds a LaTeX \frac of two small numbers anywhere in the text.
    /// </summary>
    private static readonly Regex s_math = new(@"\\frac\{(?<n>\d{1,2})\}\{(?<d>\d{1,2})\}", RegexOptions.Compiled);
    private static readonly Regex s_mathDotted = new(@"\\overset\s*\{\s*\.\s*\}\s*\{\s*(?<d>\d{1,2})\s*\}\s*\{\s*(?<m>\d{1,2})\s*\}", RegexOptions.Compiled);
    /// <summary>
    /// Two numbers stacked with a LaTeX line break (\\), each with an optional trailing dot.
    /// </summary>
    private static readonly Regex s_mathCenter = new(@"\\centerstack\s*\{\s*(?<top>\d{1,2})\.?\s*\\\\\s*(?<bottom>\d{1,2})\.?\s*\}", RegexOptions.Compiled);
}
