namespace AlmeBex.Core.CloudBackend.Configuration;

/// <summary>
/// Nested sections start as new instances, so a missing configuration section leaves the defaults
/// in place instead of null.
/// </summary>
public class CloudBackendOptions
{
    public bool UseCloudSync { get; set; }
    public SupabaseSettings Supabase { get; set; } = new();
    public OneSignalSettings OneSignal { get; set; } = new();
    public EnrichmentSettings Enrichment { get; set; } = new();
    public LocalMirrorSettings LocalMirror { get; set; } = new();
    public AssistantSettings Assistant { get; set; } = new();
}

public class AssistantSettings
{
    /// Base URL of AlmeBex.Core.Assistant.API. Defaults to the dev profile
    /// port; Aspire overrides this from environment when wired. See #2126.
    public string BaseUrl { get; set; } = "http://localhost:5180";
}

public class SupabaseSettings
{
    /// <summary>
    /// Empty-string defaults keep these values non-null when they are unset.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;
}

public class OneSignalSettings
{
    public string AppId { get; set; } = string.Empty;
    public string RestApiKey { get; set; } = string.Empty;
}

public class EnrichmentSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// These provider and model defaults apply whenever configuration supplies neither.
    /// </summary>
    public string LlmProvider { get; set; } = "anthropic";
    public string LlmModel { get; set; } = "claude-sonnet-4-6";
    public string AnthropicApiKey { get; set; } = string.Empty;
    public string OpenAiApiKey { get; set; } = string.Empty;
    public string GeminiApiKey { get; set; } = string.Empty;
    public bool UseGoogleBooks { get; set; } = true;
    public bool UseOpenLibrary { get; set; } = true;
}

public class LocalMirrorSettings
{
    public string DatabasePath { get; set; } = string.Empty;
}
