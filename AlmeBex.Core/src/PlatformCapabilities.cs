namespace AlmeBex.Core;

/// <summary>What the running platform offers, for code that words or gates features by platform.</summary>
public static class PlatformCapabilities
{
    private static bool IsApple => OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst();

    public static class Auth
    {
        /// <summary>True where sign-in uses the app's own account sheet (everywhere but Apple devices).</summary>
        public static bool HasNativeAccountSheet { get; } = !IsApple;
    }

    public static class System
    {
        /// <summary>The platform can open the app's page in its settings (Apple devices).</summary>
        public static bool CanOpenAppSettings { get; } = IsApple;

        /// <summary>The platform can open its settings for installing voices (Apple devices).</summary>
        public static bool CanOpenVoiceInstallSettings { get; } = IsApple;
    }
}
