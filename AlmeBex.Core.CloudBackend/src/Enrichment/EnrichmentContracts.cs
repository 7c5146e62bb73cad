namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// A null member gives no override for that enrichment step.
/// </summary>
public record EnrichmentOverrides(
    bool? UsePdfMetadata = null,
    bool? UseIsbnLookup = null,
    bool? UseCoverOcr = null,
    bool? UseLlm = null,
    string? LlmProvider = null);

/// <summary>
/// Fields only holds values the reply gave as non-null and non-blank.
/// </summary>
public record EnrichmentResult(
    bool Success,
    double Confidence,
    string Source,
    Dictionary<string, object?> Fields,
    bool NeedsReview);

public record PageTextResult(
    string? Pinyin,
    string? English);

/// <summary>One lane of a list translation: the per-item strings, and whether the lane produced anything.</summary>
public record ListTranslateResult(IReadOnlyList<string>? Items, bool IsProductive)
{
    public static ListTranslateResult Productive(IReadOnlyList<string> items) => new(items, true);
}

/// <summary>The pinyin and English lanes of a list translation.</summary>
public record ListTextResult(ListTranslateResult Pinyin, ListTranslateResult English);
