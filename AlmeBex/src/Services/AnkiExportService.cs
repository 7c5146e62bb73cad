namespace AlmeBex.Services;

/// <summary>Text fixes shared by card export and import.</summary>
public static class AnkiExportService
{
    private const string Opening = "([{（【《〈<";
    private const string Closing = ")]}）】》〉>";

    /// <summary>
    /// Text read from an upside-down page has its brackets turned round: each opening bracket becomes
    /// its closing one and back.
    /// </summary>
    public static string? InvertUpsideDownBrackets(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var open = Opening.IndexOf(chars[i]);
            if (open >= 0) { chars[i] = Closing[open]; continue; }
            var close = Closing.IndexOf(chars[i]);
            if (close >= 0) chars[i] = Opening[close];
        }
        return new string(chars);
    }
}
