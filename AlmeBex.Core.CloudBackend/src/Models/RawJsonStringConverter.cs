/*
 * Reads a JSON string token as its string value, and writes a string by serializing it with
 * compact options and emitting that text as a raw value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Writes a string as a compact JSON string literal.
/// </summary>
public sealed class RawJsonStringConverter : JsonConverter<string>
{
    private static readonly JsonSerializerOptions Compact =
        new() { WriteIndented = false };

    /// <summary>
    /// False makes the serializer handle null itself, so these methods never receive null.
    /// </summary>
    public override bool HandleNull => false;

    public override string? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.GetString();

    public override void Write(
        Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteRawValue(JsonSerializer.Serialize(value, Compact));
}
