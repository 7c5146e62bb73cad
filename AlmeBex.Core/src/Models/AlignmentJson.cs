using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Core.Models;

/// <summary>
/// Serializer options for alignment data. Property names stay PascalCase; absent nullable
/// properties are omitted.
/// </summary>
public static class AlignmentJson
{
    /// <summary>
    /// WhenWritingNull skips only nulls, so zero and false values are still written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
