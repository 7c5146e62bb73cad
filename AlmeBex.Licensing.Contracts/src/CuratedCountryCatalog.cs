namespace AlmeBex.Licensing.Contracts.Countries;

/// <summary>A country offered on the create-family form, with the language tag stored for it.</summary>
public sealed record CuratedCountry(string Name, string LanguageTag);

/// <summary>The countries the create-family picker lists, in display order.</summary>
public static class CuratedCountryCatalog
{
    public static IReadOnlyList<CuratedCountry> Countries { get; } =
    [
        new("Thailand", "th-TH"),
        new("Singapore", "en-SG"),
        new("Malaysia", "ms-MY"),
        new("China", "zh-CN"),
        new("Hong Kong", "zh-HK"),
        new("Taiwan", "zh-TW"),
        new("United Kingdom", "en-GB"),
        new("United States", "en-US"),
        new("Australia", "en-AU"),
        new("Canada", "en-CA"),
    ];
}
