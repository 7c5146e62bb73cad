namespace AlmeBex.Core.CloudBackend.Configuration;

/// <summary>Where this device reaches the edge functions.</summary>
public static class DeviceApi
{
    public const string DefaultFunctionsUrl = "http://127.0.0.1:54321";

    /// <summary>The functions base URL; EdgeFunctionClient sets it from <see cref="SupabaseSettings.FunctionsUrl"/>.</summary>
    public static string FunctionsUrl { get; set; } = DefaultFunctionsUrl;

    public static Uri FunctionUrl(string name) => new($"{FunctionsUrl.TrimEnd('/')}/functions/v1/{name}");
}
