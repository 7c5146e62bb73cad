using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>Reads the composition function's wire words ("wrong_character", "not_sure", "HIGH") into the model's enums.</summary>
internal static class HandWrittenTranscript
{
    /// <summary>An unknown category reads as Grammar, the general one.</summary>
    public static CompositionFindingCategory ParseFindingCategory(string category) =>
        ParseWire(category, CompositionFindingCategory.Grammar);

    /// <summary>Only a finding the function marks as unsure reads as Low.</summary>
    public static CompositionFindingConfidence ParseConfidence(string? confidence) =>
        ParseWire(confidence, CompositionFindingConfidence.High);

    public static T ParseWire<T>(string? value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value?.Replace("_", "").Replace("-", "").Trim(), ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed) ? parsed : fallback;
}
