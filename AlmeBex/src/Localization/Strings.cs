namespace AlmeBex;

/// <summary>Interface text by key, with the English text as the fallback.</summary>
public static partial class Strings
{
    /// <summary>The localised text for <paramref name="key"/> (else <paramref name="fallback"/>), formatted with <paramref name="args"/>.</summary>
    public static string L(string key, string fallback, params object?[] args)
    {
        var text = Localization.Loc.Get(key);
        if (string.IsNullOrEmpty(text)) text = fallback;
        return args.Length == 0 ? text : string.Format(System.Globalization.CultureInfo.CurrentCulture, text, args);
    }
}
