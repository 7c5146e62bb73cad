namespace AlmeBex.Licensing.Contracts;

/// <summary>The tier the app runs at; the named tiers follow <see cref="LicenseTiers"/>.</summary>
public enum Tier
{
    Free,
    Individual,
    Family,
}
