using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Localization;

namespace AlmeBex.ViewModels;

/// <summary>The plain facts of an oral session, as (label, line) pairs in reading order.</summary>
public static class OralTurnDisplay
{
    public static IReadOnlyList<(string, string)> Facts(OralSession session, ILanguageService language)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(language.EffectiveTag);
        var facts = new List<(string, string)> { ("When", session.StartedAt.ToLocalTime().ToString("f", culture)) };
        if (session.CompletedAt is { } done)
            facts.Add(("Length", $"{Math.Max(1, (int)Math.Round((done - session.StartedAt).TotalMinutes))} min"));
        if (!string.IsNullOrWhiteSpace(session.LevelLabel))
            facts.Add(("Level", session.LevelLabel));
        if (!string.IsNullOrWhiteSpace(session.Language))
            facts.Add(("Language", System.Globalization.CultureInfo.GetCultureInfo(session.Language).DisplayName));
        if (session.PageNumber is { } page)
            facts.Add(("Page", $"Page {page}"));
        if (session.IsPicture)
            facts.Add(("Stimulus", "Talked about a picture"));
        else if (session.IsVideo)
            facts.Add(("Stimulus", session.VideoTitleSnapshot is { } title ? $"Talked about the video “{title}”" : "Talked about a video"));
        return facts;
    }
}
