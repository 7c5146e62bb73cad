/*
 * Suppression kinds whose member names the paywall-shown event records as text.
 */
namespace AlmeBex.Core.Store;

public enum PaywallSuppression
{
    None,
    Entitled,
    StorePolicy,
}
