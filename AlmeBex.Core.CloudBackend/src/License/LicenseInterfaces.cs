using AlmeBex.Core.Store;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.License;

/// <summary>The signed-in family's licence.</summary>
public interface ILicenseService
{
    Task<LicenseInfo> GetAsync(CancellationToken ct = default);
}

/// <summary>Licences kept on the device per family, for offline starts.</summary>
public interface ILicenseCache
{
    /// <summary>The cached licence while it is fresh, else null.</summary>
    LicenseInfo? TryLoad(Guid? familyId);

    /// <summary>The cached licence however old it is, or null when none was ever saved.</summary>
    LicenseInfo? LoadEvenIfExpired(Guid? familyId);

    void Save(Guid? familyId, LicenseInfo license);
}

/// <summary>The account-bound in-app trial.</summary>
public interface IInAppTrialService
{
    Task<InAppTrialOffer?> GetOfferAsync(CancellationToken ct = default);
    Task<InAppTrialResult> StartAsync(string channel, CancellationToken ct = default);
}
