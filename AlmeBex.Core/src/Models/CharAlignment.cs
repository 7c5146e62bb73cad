namespace AlmeBex.Core.Models;

/// <summary>
/// One position of a reading alignment: the reference character (or null for an inserted one),
/// what was said there (or null for a missed one) and the reference index (-1 when inserted).
/// </summary>
public sealed record CharAlignment(AlignmentType Kind, string? Expected, string? Said, int ReferenceIndex);
