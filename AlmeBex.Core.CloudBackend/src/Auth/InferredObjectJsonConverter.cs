using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Lets the object-typed `data` / `options` / `payload` / `claims`
/// pass-through members (de)serialise correctly. Without this the framework's
/// default contract wraps JsonElement once more and we end up with the
/// raw `{"ValueKind":2}` shape.
/// </summary>
internal sealed partial class InferredObjectJsonConverter : JsonConverter<object>
{
    /// <summary>
    /// Scalars come back as the matching CLR value (bool, long or double, string); objects and
    /// arrays as a <see cref="JsonElement"/>.
    /// </summary>
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.Null => null,
            JsonTokenType.Number when reader.TryGetInt64(out var l) => l,
            JsonTokenType.Number => reader.GetDouble(),
            JsonTokenType.String => reader.GetString(),
            _ => JsonElement.ParseValue(ref reader),
        };

    public override void Write(
        Utf8JsonWriter writer,
        object value,
        JsonSerializerOptions options)
    {
        // The serializer normally writes null without calling Write, so this branch covers direct
        // calls.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Writes the element verbatim instead of serializing the JsonElement struct's own members.
        if (value is JsonElement element)
        {
            element.WriteTo(writer);
            return;
        }

        // Uses the runtime type, not object, so the nested Serialize call does not re-enter this
        // converter.
        var contract = options.TypeInfoResolver?.GetTypeInfo(value.GetType(), options);
        // Every runtime type is written through its own contract. A bare object has no members and
        // comes out as an empty JSON object.
        if (value.GetType() != typeof(object))
        {
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
        else
        {
            writer.WriteStartObject();
            writer.WriteEndObject();
        }
    }
}
