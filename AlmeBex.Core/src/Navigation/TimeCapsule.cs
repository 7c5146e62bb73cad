namespace AlmeBex.Core.Navigation;

/// <summary>Housekeeping for the departed-page holds.</summary>
internal static class TimeCapsule
{
    /// <summary>Drops holds whose page has been collected.</summary>
    public static void SweepCollectedHolds(List<(object Typed, object Any)> held) =>
        held.RemoveAll(static h => h.Any is WeakReference { IsAlive: false });
}
