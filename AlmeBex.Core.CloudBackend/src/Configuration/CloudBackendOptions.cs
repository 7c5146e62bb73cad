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
    /// <summary>OfflineLocal runs with no cloud at all, so the cloud-only services report unconfigured.</summary>
    public CloudRuntimeMode RuntimeMode { get; set; }
    /// <summary>Edge function that transcribes and assesses compositions (its stage picks which).</summary>
    public string CompositionFunctionName { get; set; } = "assess-composition";
    public string CompositionAssessmentPath { get; set; } = "assess-composition";

    /// <summary>True in cloud mode when the cloud database and the edge functions both have an address.</summary>
    public bool IsConfigured => !RuntimeMode.IsOfflineLocal()
        && !string.IsNullOrWhiteSpace(Supabase.Url) && !string.IsNullOrWhiteSpace(Supabase.FunctionsUrl);

    /// <summary>The worksheet tutor's edge function.</summary>
    public string EdgeFunction { get; set; } = "explain-worksheet";

    /// <summary>The hosted assistant's edge function; null when no functions URL is set.</summary>
    public string? AssistantFunctionUrl =>
        string.IsNullOrWhiteSpace(Supabase.FunctionsUrl) ? null : $"{Supabase.FunctionsUrl.TrimEnd('/')}/functions/v1/assistant";

    public Uri TtsEdgeFunctionUri => new($"{Supabase.FunctionsUrl.TrimEnd('/')}/functions/v1/tts-proxy");

    /// <summary>Optional rollout and experiment values the assistant sends as headers; null sends none.</summary>
    public string? AiRolloutChannel { get; set; }
    public string? ClientExperimentKey { get; set; }
    public int? UserExperimentCohortPercent { get; set; }
    public string? MobilePackVariant { get; set; }
}

public enum CloudRuntimeMode
{
    Cloud,
    OfflineLocal,
}

public static class CloudRuntimeModeExtensions
{
    public static bool IsOfflineLocal(this CloudRuntimeMode mode) => mode == CloudRuntimeMode.OfflineLocal;
}

public class AssistantSettings
{
    /// Base URL of AlmeBex.Core.Assistant.API. Defaults to the dev profile
    /// port; Aspire overrides this from environment when wired.
    public string BaseUrl { get; set; } = "http://localhost:5180";
}

public class SupabaseSettings
{
    /// <summary>
    /// Empty-string defaults keep these values non-null when they are unset.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;
    /// <summary>Base URL the edge functions answer under (&lt;base&gt;/functions/v1/&lt;name&gt;).</summary>
    public string FunctionsUrl { get; set; } = DeviceApi.DefaultFunctionsUrl;
}

public class OneSignalSettings
{
    public string AppId { get; set; } = string.Empty;
    public string RestApiKey { get; set; } = string.Empty;
    /// <summary>Whether push needs the user's consent before it starts (as in the EEA).</summary>
    public bool EeaConsentRequired { get; set; }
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
