/*
 * Consent display states with explicit values; NotAsked is the zero default.
 */
namespace AlmeBex.Licensing.Contracts;

public enum MarketingConsentDisplayState
{
    NotAsked = 0,
    Declined = 1,
    OptedIn = 2,
    Ineligible = 3,
}
