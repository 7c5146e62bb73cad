namespace AlmeBex.Core.Tiering;

/// <summary>
/// The auto-renewable subscription product identifiers and the entitlement each one grants.
/// </summary>
public static class AppleProducts
{
    /// <summary>
    /// Each id should appear both in All and as a key of entitlements. The indexer initialiser
    /// overwrites on a duplicate key, so a repeated id keeps only its last grant.
    /// </summary>
    public const string IndividualAnnual = "co.almebex.individual.annual";
    public const string FamilyAnnual = "co.almebex.family.annual";
    public const string FamilyPlus2Annual = "co.almebex.family.plus2.annual";
    /// <summary>
    /// Seats rise by two per step: family 4, plus-2 6, plus-4 8.
    /// </summary>
    public const string FamilyPlus4Annual = "co.almebex.family.plus4.annual";

    /// <summary>
    /// Every product identifier, as one flat list.
    /// </summary>
    public static readonly string[] All =
    [
        IndividualAnnual,
        FamilyAnnual,
        FamilyPlus2Annual,
        FamilyPlus4Annual,
    ];

    // The grant for each product, keyed by product id.
    static readonly Dictionary<string, AppleEntitlement> entitlements = new()
    {
        [IndividualAnnual] = new AppleEntitlement("individual", 1),
        [FamilyAnnual] = new AppleEntitlement("family", 4),
        [FamilyPlus2Annual] = new AppleEntitlement("plus-2", 6),
        [FamilyPlus4Annual] = new AppleEntitlement("plus-4", 8),
    };
}
