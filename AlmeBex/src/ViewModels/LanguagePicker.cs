using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlmeBex.Core.Teaching;

namespace AlmeBex.ViewModels;

/// <summary>
/// A display entry for a language-selection surface (the onboarding language picker
/// and its Settings equivalent).
/// </summary>
public sealed record LanguagePickOption(string Code, string Name)
{
    public string Label => Name;
}

/// <summary>
/// The single mapping from the languages the device voice catalogue knows to picker
/// entries — used by both the onboarding language picker and the Settings one, so they
/// offer one catalogue. Absent a catalogue (or with no voices installed) the current
/// language is offered alone.
/// </summary>
public static class LanguagePicker
{
    public static IReadOnlyList<LanguagePickOption> Options(
        IReadOnlyCollection<string>? knownCodes,
        string currentCode)
    {
        // A null or empty catalogue falls back to the current language alone, so the picker never
        // comes up empty.
        if (knownCodes is null || knownCodes.Count == 0)
        {
            return new[] { new LanguagePickOption(currentCode, CultureInfo.GetCultureInfo(currentCode).DisplayName) };
        }

        // Keeps the catalogue's order and any duplicates; a known-language name wins over the
        // culture's display name.
        return knownCodes
            .Select(c => new LanguagePickOption(c,
                KnownLanguages.NameFor(c) ?? CultureInfo.GetCultureInfo(c).DisplayName))
            .ToList();
    }
}
