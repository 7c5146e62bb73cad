namespace AlmeBex.Core.Analytics;

/// <summary>Fixed language menus and orderings referenced by profile code, not by a Settings row (design.md §3.5.11).</summary>
public static class Languages
{
    /// <summary>The app's catalog default and the code an unmatched device locale collapses to (design.md §6.4).</summary>
    public const string Default = "zh";

    /// <summary>One selectable <c>learningLang</c> / <c>nativeLang</c> (design.md §3.5.3, §3.5.11); <see cref="LabelKey"/> is a language's own-term catalog key.</summary>
    public sealed record LanguageOption(
        string Code,
        string LabelKey,
        bool HasPhoneticAid = false);

    /// <summary>The selectable languages, in menu order.</summary>
    private static readonly IReadOnlyList<LanguageOption> s_options =
    [
        new(Code: "zh", LabelKey: "language.chinese", HasPhoneticAid: true),
        new(Code: "en", LabelKey: "language.english"),
        new(Code: "ja", LabelKey: "language.japanese", HasPhoneticAid: true),
    ];

    /// <summary>
    /// Default "zh" is also first in this menu. Only zh and ja set HasPhoneticAid, and the record
    /// defaults it to false, so a new language gets no phonetic aid unless it sets the flag.
    /// </summary>
    public static IReadOnlyList<LanguageOption> All => s_options;
}
