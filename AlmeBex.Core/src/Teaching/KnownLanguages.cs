namespace AlmeBex.Core.Teaching;

/// <summary>Plain names for the languages the app teaches and reads aloud, by primary subtag.</summary>
public static class KnownLanguages
{
    /// <summary>Null for a language not listed here.</summary>
    public static string? NameFor(string code) => code.Split('-')[0].ToLowerInvariant() switch
    {
        "zh" => "Chinese",
        "en" => "English",
        "ja" => "Japanese",
        "es" => "Spanish",
        "pt" => "Portuguese",
        _ => null,
    };
}
