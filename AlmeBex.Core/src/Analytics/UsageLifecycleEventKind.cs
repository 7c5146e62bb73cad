/*
 * Two lifecycle kinds: the app moving to foreground or background.
 */
namespace AlmeBex.Core.Analytics;

public enum UsageLifecycleEventKind
{
    Foreground,
    Background,
}
