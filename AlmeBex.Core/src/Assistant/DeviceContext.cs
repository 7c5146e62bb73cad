namespace AlmeBex.Core.Assistant;

/// <summary>
/// The ambient device facts supplied to the assistant.
/// </summary>
public sealed record DeviceFacts(
    string Platform = null,
    string OperatingSystem = null,
    string DeviceModel = null,
    string AppVersion = null,
    string UiLanguage = null
);

/// <summary>
/// Device-context text the assistant inserts into its instructions: what is running this build.
/// Absent parts are omitted rather than placeholdered.
/// Cross-platform — pure value model, no UI.
/// </summary>
public static class DeviceContext
{
    /// <summary>Longest value (in characters) carried into the prompt context.</summary>
    public const int MaxValueLength = 80;

    private static void Append(List<string> parts, string label, string value)
    {
        // Null or empty values are skipped so no bare label is emitted. Whitespace-only values
        // still pass.
        if (string.IsNullOrEmpty(value))
            return;
        // Keeps 79 characters plus the ellipsis, so the truncated value is exactly MaxValueLength
        // characters.
        if (value.Length > MaxValueLength)
            value = string.Concat(value.AsSpan(0, MaxValueLength - 1), "…");
        parts.Add(label + ": " + value);
    }
}
