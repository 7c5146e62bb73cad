using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Services;

/// <summary>
/// The AI capture adapter: sends the page image through the `ocr-page` Edge
/// Function (brief §8.3, §11) on the user's hosted plan, with their own BYOK key
/// when set (§2). A provider whose key is set is offered, so scanning works the
/// moment a key is added. Resolved by provider, exactly like the other
/// capability adapters.
/// </summary>
public sealed class CloudOcrEngine : IOcrEngine
{
    private readonly ICloudOcrService _cloud;
    private readonly string _providerKey;

    /// <summary>
    /// Each engine keeps one provider's key, so there is one instance per provider.
    /// </summary>
    public CloudOcrEngine(
        OcrProvider provider, string displayName, string providerKey,
        ICloudOcrService cloud)
    {
        Provider = provider;
        DisplayName = displayName;
        _providerKey = providerKey;
        _cloud = cloud;
    }

    public OcrProvider Provider { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Always supported, which is why UnsupportedReason is null.
    /// </summary>
    public bool IsSupported => true;

    public string UnsupportedReason => null;
}
