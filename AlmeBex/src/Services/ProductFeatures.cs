namespace AlmeBex.Services;

/// <summary>Parts of the product that can be switched off as a whole.</summary>
public static class ProductFeatures
{
    /// <summary>The word list's Sig-det-igen recall game.</summary>
    public static bool WordListRecallEnabled { get; set; } = true;
}
