/*
 * Shared read-only timing values of six seconds, 800 milliseconds and eight seconds, plus a
 * three-member step enum; none of them changes at runtime.
 */
namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// The timings behind the Apple-sheet hand-off.
/// </summary>
public static class AppleSheetHandOff
{
    public enum Step
    {
        Start,
        Wait,
        StartUnsettled,
    }

    public static readonly TimeSpan NativeAftermath = TimeSpan.FromSeconds(6);

    public static readonly TimeSpan SettleFor = TimeSpan.FromMilliseconds(800);

    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(8);
}
