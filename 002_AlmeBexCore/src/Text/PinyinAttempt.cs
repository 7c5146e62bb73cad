namespace AlmeBex.Core.Text;

/// <summary>One remembered guess for a reading: which item was tried, whether the guess was good, and when.</summary>
public sealed record PinyinAttempt(string ItemText, bool Good, DateTimeOffset AttemptedAt);
