namespace AlmeBex.Services;

/// <summary>The addresses of the app's support site.</summary>
public static class CloudConstants
{
    /// <summary>The support page for a report key; the key goes on the end.</summary>
    public const string ZenDesk_Base_WithMode = "https://docs.example/support/report?mode=app&key=";
}

/// <summary>Opens a support link that carries a report key, so the page it opens knows what is asked about.</summary>
public static class IosFeedbackSharer
{
    /// <summary>Opens <paramref name="baseUrl"/> with <paramref name="key"/> on the end; false when it could not be opened.</summary>
    public static async Task<bool> ShareWithUniversialLink(string baseUrl, string key) =>
        await Windows.System.Launcher.LaunchUriAsync(new Uri(baseUrl + Uri.EscapeDataString(key)));
}
