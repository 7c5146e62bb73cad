using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// What the platform reports about the launching device.
/// <c>FirebaseTestLabUnreadable</c> is set when the Firebase Test Lab signal could not be read.
/// </summary>
public readonly record struct DeviceLaunchInfo(
    string? Fingerprint = null,
    string? Model = null,
    string? Hardware = null,
    string? Product = null,
    string? FirebaseTestLab = null,
    bool IsAppleSimulator = false,
    bool? IsRunningInUserTestHarness = null,
    bool? IsUserAMonkey = null,
    bool FirebaseTestLabUnreadable = false);

/// <summary>
/// The device's own testing setup, decided once per process.
///
/// Reports whether asserted device identity says this is a test device.
/// </summary>
public static class TestDeviceDetector
{
    public const string AndroidEmulator = "android-emulator";

    /// <summary>
    /// The label for a Test Lab device. FirebaseTestLabSetting below is the system setting name;
    /// the two are different strings and must not be swapped.
    /// </summary>
    public const string FirebaseTestLab = "firebase-test-lab";

    /// <summary>
    /// IsAppleSimulator is a plain bool, so unlike the nullable harness and monkey flags it has no
    /// unknown state.
    /// </summary>
    public const string AppleSimulator = "apple-simulator";

    /// <summary>The system's own declaration that a user-testing robot is attached.</summary>
    public const string AndroidTestHarness = "android-test-harness";

    /// <summary>The system's own declaration that a monkey is driving the input.</summary>
    public const string AndroidMonkey = "android-monkey";

    /// <summary>The system setting Firebase Test Lab declares on its devices.</summary>
    public const string FirebaseTestLabSetting = "firebase.test.lab";

    private static readonly string[] EmulatorFingerprints = [];
    private static readonly string[] EmulatorModels = [];
    private static readonly string[] EmulatorHardware = [];
    private static readonly string[] EmulatorProducts = [];
}
