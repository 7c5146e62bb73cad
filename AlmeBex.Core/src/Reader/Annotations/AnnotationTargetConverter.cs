using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlmeBex.Core.Reader.Annotations;

/// <summary>Stores an <see cref="AnnotationTarget"/> as a JSON column value.</summary>
public static class AnnotationTargetConverter
{
    public static JsonNode? ToDbValue(AnnotationTarget? target) =>
        target is { } t ? JsonSerializer.SerializeToNode(t) : null;

    /// <summary>Null, blank or unreadable JSON gives null.</summary>
    public static AnnotationTarget? FromDbValue(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<AnnotationTarget?>(json); }
        catch (JsonException) { return null; }
    }
}
