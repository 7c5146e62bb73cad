/*
 * Two outcomes of an update check: allowed, or suppressed by store.
 */
namespace AlmeBex.Core.Update;

public enum WindowsUpdateDecision
{
    Allowed,
    SuppressedByStore,
}
