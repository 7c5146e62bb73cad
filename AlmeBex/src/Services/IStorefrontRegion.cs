namespace AlmeBex.Services;

/// <summary>The region the app's store (and prices) belong to.</summary>
public interface IStorefrontRegion
{
    /// <summary>ISO 3166 three-letter code.</summary>
    string CountryCode { get; }
    bool IsUnitedStates { get; }
}
