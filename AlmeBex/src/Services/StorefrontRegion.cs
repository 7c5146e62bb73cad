using System.Globalization;

namespace AlmeBex.Services;

/// <summary>
/// The device's region as an ISO 3166 three-letter code.
/// </summary>
public sealed class StorefrontRegion : IStorefrontRegion
{
    private const string UnitedStatesAlpha3 = "USA";
    /// <summary>
    /// Both values are read once, at construction, and don't follow a later region change.
    /// </summary>
    public string CountryCode { get; } = RegionInfo.CurrentRegion.ThreeLetterISORegionName;
    public bool IsUnitedStates { get; } = RegionInfo.CurrentRegion.ThreeLetterISORegionName == UnitedStatesAlpha3;
}
