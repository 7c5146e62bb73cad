/*
 * Checks LicenseInfo.IsValid. An active license ending tomorrow is valid. An expired trialing
 * license, a suspended one that is still in date, and LicenseInfo.Free are all invalid.
 */
using AlmeBex.Licensing.Contracts;
using Xunit;

namespace AlmeBex.Tests;

public class LicensingTests
{
    [Fact]
    public void LicenseIsValidOnlyWhenItsStatusGrantsAndItHasNotExpired()
    {
        var tomorrow = DateTimeOffset.UtcNow.AddDays(1);
        Assert.True(new LicenseInfo { Status = LicenseStatuses.Active, ValidUntil = tomorrow }.IsValid);
        Assert.False(new LicenseInfo { Status = LicenseStatuses.Trialing, ValidUntil = DateTimeOffset.UtcNow.AddMinutes(-1) }.IsValid);
        Assert.False(new LicenseInfo { Status = LicenseStatuses.Suspended, ValidUntil = tomorrow }.IsValid);
        Assert.False(LicenseInfo.Free.IsValid);
    }
}
