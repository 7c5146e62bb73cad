/*
 * Trial conversion routes; None is the zero value, so the default.
 */
namespace AlmeBex.Core.Store;

public enum TrialConversionRoute
{
    None,
    AppStore,
    Web,
}
