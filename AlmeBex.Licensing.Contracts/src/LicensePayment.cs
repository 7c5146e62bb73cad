/*
 * Pairs a payment-kind enum with lowercase payment source strings. The enum's numbers are
 * explicit, so reordering its members keeps stored values stable.
 */
namespace AlmeBex.Licensing.Contracts;

public enum LicensePaymentKind
{
    /// <summary>
    /// None is zero, so an unset field reads as None.
    /// </summary>
    None = 0,
    Card = 1,
    AppStore = 2,
    NoCard = 3,
    PaidTerm = 4,
    Granted = 5,
    Stopped = 6,
    Unknown = 7,
}

public static class LicensePayment
{
    public const string SourceAirwallex = "airwallex";
    public const string SourceApple = "apple";
    public const string SourceInAppTrial = "in_app_trial";
    public const string SourcePayNow = "paynow";
    public const string SourcePromo = "promo";
    public const string SourceManual = "manual";
    public const string SourceAdmin = "admin";
}
