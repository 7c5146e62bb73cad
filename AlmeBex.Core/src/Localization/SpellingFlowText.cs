/*
 * Holds the spelling report's fixed English notices and exposes them through an extension property
 * on any language service. That property returns the one shared English instance, whatever
 * language the service has chosen.
 */
namespace AlmeBex.Core.Localization;

/// <summary>The notices over a spelling session's report.</summary>
public sealed class SpellingFlowText
{
    public static SpellingFlowText English { get; } = new();

    public string RetiredReadonlyNotice => "This session is retired: its report can be read but no longer changed.";

    public string ReportYourMeaningPrompt => "Some words on the sheet need a check: say what you meant to write for each of them.";

    public string ReportYourMeaningReassessPrompt => "Some words need a check: say what you meant to write, then check the sheet again.";

    public string ReportNeedsReview => "Some words need a parent's check before the mark is final.";

    public string ReassessCappedHeadline => "This sheet has been checked again as often as it can be: the mark is final.";
}

public static class SpellingFlowLanguage
{
    /// <summary>
    /// This C# extension block makes SpellingFlow read like a property of ILanguageService, though
    /// it never consults the service's chosen tag.
    /// </summary>
    extension(ILanguageService language)
    {
        /// <summary>The spelling report's notices; the app has them in English only.</summary>
        public SpellingFlowText SpellingFlow => SpellingFlowText.English;
    }
}
