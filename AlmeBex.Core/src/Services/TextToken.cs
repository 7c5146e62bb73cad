namespace AlmeBex.Core.Services;

/// <summary>One normalized token, plus whether it ended a source line/string — so a run can be rejoined onto the
/// book's own lines for page assignment.</summary>
public sealed record TextToken(string Text, bool EndsLine);
