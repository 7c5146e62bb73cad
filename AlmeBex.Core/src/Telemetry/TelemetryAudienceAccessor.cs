using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// Process-scoped source of the derived test-audience dimensions.
///
/// An instance, one per process, handed to whatever needs the answer — no shared static state,
/// so two instances in one process never observe each other's inputs and the type is testable
/// on its own. Holding the accessor is the only way to supply its live inputs:
/// <see cref="SetSignedInEmail"/>, <see cref="SetServerInternal"/> and
/// <see cref="SetDeviceInternal"/> are public instance methods.
///
/// <para>Until the sources are bound at startup (<see cref="BindLiveSources"/>), every derived
/// flag reads false.</para>
/// </summary>
public sealed partial class TelemetryAudienceAccessor
{
    /// <summary>The derived dimension name the filter switches on.</summary>
    public const string InternalDimensionName = "internal";

    /// <summary>The derived dimension name the filter and the dataset switch on.</summary>
    public const string TestRunDimensionName = "test_run";

    /// <summary>The sentinel filename that marks a test run.</summary>
    public const string TestRunMarkerFileName = "test-run";

    /// <summary>The launch-extra identifier routed through a platform overlay.</summary>
    public const string TestRunLaunchExtra = "zr_test_run";

    /// <summary>The environment variable routed through a platform overlay.</summary>
    public const string TestRunEnvironmentVariable = "ZR_TEST_RUN";

    /// <summary>The sentinel filename that marks an internal device.</summary>
    public const string DeviceInternalMarkerFileName = "internal-device";

    /// <summary>
    /// Each flag is written by a setter and read by telemetry without a lock. Volatile makes a
    /// write visible to the next read on another thread.
    /// </summary>
    private volatile bool accountInternal;
    private volatile bool deviceInternal;
    private volatile bool serverInternal;
    private volatile bool testRun;

    /// <summary>
    /// Swapped as whole delegates. SetSignedInEmail and SetServerInternal store a closure over the
    /// value passed, so those sources return that snapshot, not a live getter.
    /// </summary>
    private volatile Func<string?>? emailSource;
    private volatile Func<bool>? serverInternalSource;

    /// <summary>
    /// Covers account and device only. A test run stays separate and is exposed through IsTestRun.
    /// </summary>
    public bool IsInternal => IsAccountInternal || IsDeviceInternal;

    /// <summary>True when the account is on the build-time internal set or its server flag.</summary>
    public bool IsAccountInternal => accountInternal;
    public bool IsDeviceInternal => deviceInternal;

    /// <param name="isDeviceInternal">An explicit internal-device marker.
    /// Launch-time posture: it must hold before any UI renders.</param>
    public void SetDeviceInternal(bool isDeviceInternal) => deviceInternal = isDeviceInternal;

    /// <summary>
    /// Binds the live inputs of the account-internal flag and re-derives it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BindLiveSources(Func<string?> email, Func<bool> serverInternal)
    {
        // Both sources are stored before Refresh, so the re-derivation reads the new pair rather
        // than one new source and one old.
        emailSource = email;
        serverInternalSource = serverInternal;
        Refresh();
    }

    /// <summary>
    /// Whether a runner declares a test journey. Once set it stays set for the process.
    /// </summary>
    public bool IsTestRun => testRun;

    /// <param name="email">The signed-in account's email, or <c>null</c> when signed out.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSignedInEmail(string? email) => emailSource = () => email;

    /// <param name="isServerInternal">The signed-in account's authoritative internal flag.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetServerInternal(bool isServerInternal) => serverInternalSource = () => isServerInternal;

    /// <summary>
    /// A monotone provenance usage gate. Once any boundary observes a test run, subsequent
    /// boundaries cannot downgrade it with stale non-test values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTestRun(bool isTestRun)
    {
        // Only true is written. SetTestRun(false) changes nothing, so a stale non-test value
        // cannot clear an earlier true.
        if (isTestRun)
            testRun = true;
    }

    /// <summary>Re-derives the account-internal flag from the bound sources.</summary>
    private void Refresh()
    {
        serverInternal = serverInternalSource?.Invoke() == true;
        accountInternal = serverInternal || InternalAccounts.IsInternal(emailSource?.Invoke());
    }
}
