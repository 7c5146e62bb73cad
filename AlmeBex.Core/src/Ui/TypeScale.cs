namespace AlmeBex.Core.Ui;

/// <summary>
/// The reader's type scale: the nominal sizes and the single multiplier that resolves them to points.
/// </summary>
public static class TypeScale
{
    /// <summary>The unscaled point size for each nominal step.</summary>
    public const double NominalCaption = 11;
    /// <summary>
    /// The steps rise strictly from 11 to 56, and NominalSteps lists them in that same order.
    /// </summary>
    public const double NominalBody = 12;
    public const double NominalBodyLarge = 14;
    public const double NominalSubtitle = 16;
    public const double NominalTitle = 20;
    public const double NominalHeadline = 28;
    public const double NominalDisplay = 40;
    /// <summary>The largest step, unscaled.</summary>
    public const double NominalDisplayLarge = 56;

    /// <summary>The multiplier applied on Mac Catalyst.</summary>
    public const double MacCatalystMultiplier = 1.15;

    /// <summary>No resizing at all.</summary>
    public const double NoMultiplier = 1;

    /// <summary>
    /// Starts at 1, so every resolved size equals its nominal size until a multiplier is applied.
    /// </summary>
    static double currentMultiplier = NoMultiplier;
    static bool hasBeenSet;

    /// <summary>
    /// The per-host default multiplier: <see cref="MacCatalystMultiplier"/> on Mac Catalyst,
    /// <see cref="NoMultiplier"/> everywhere else.
    /// </summary>
    public static double PlatformDefault
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
        {
            // Example: on Mac Catalyst, Body resolves to 12 × 1.15 = 13.8 points.
            if (OperatingSystem.IsMacCatalyst())
            {
                return MacCatalystMultiplier;
            }

            return NoMultiplier;
        }
    }

    /// <summary>
    /// The multiplier currently applied to every size this type returns.
    /// </summary>
    public static double Multiplier
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => currentMultiplier;
    }

    // The resolved rendering size for each nominal step at the current multiplier.
    public static double Caption => NominalCaption * Multiplier;
    /// <summary>
    /// Each size is recomputed on every read. A later multiplier change reaches new reads but not
    /// values callers already hold.
    /// </summary>
    public static double Body => NominalBody * Multiplier;
    public static double BodyLarge => NominalBodyLarge * Multiplier;
    public static double Subtitle => NominalSubtitle * Multiplier;
    public static double Title => NominalTitle * Multiplier;
    public static double Headline => NominalHeadline * Multiplier;
    public static double Display => NominalDisplay * Multiplier;
    /// <summary>
    /// 56 × 1.15 gives 64.4 points on Mac Catalyst.
    /// </summary>
    public static double DisplayLarge => NominalDisplayLarge * Multiplier;

    /// <summary>The steps, in order, under their role names.</summary>
    public static IReadOnlyList<(string Role, double NominalPoints)> NominalSteps { get; } = new[]
    {
        ("Caption", NominalCaption),
        ("Body", NominalBody),
        ("BodyLarge", NominalBodyLarge),
        ("Subtitle", NominalSubtitle),
        ("Title", NominalTitle),
        ("Headline", NominalHeadline),
        ("Display", NominalDisplay),
        ("DisplayLarge", NominalDisplayLarge),
    };
}
