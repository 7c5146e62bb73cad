namespace AlmeBex.Services;

/// <summary>Text with its digits in one form, so stored and compared ids agree.</summary>
internal static class NumericText
{
    /// <summary>Trims, and turns full-width and other Unicode decimal digits into ASCII ones: "　３ " gives "3".</summary>
    public static string Normalize(string? text) =>
        string.Concat((text ?? string.Empty).Trim()
            .Select(c => char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c));
}
