namespace AlmeBex.Services;

/// <summary>The book editor's text defaults before the user picks any.</summary>
internal static class EditorTextDefaults
{
    public const double FontSize = 16;
}
