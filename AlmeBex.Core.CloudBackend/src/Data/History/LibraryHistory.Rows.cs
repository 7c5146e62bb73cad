using System.Text.Json;

namespace AlmeBex.Core.CloudBackend.Data.History;

public sealed partial class SupabaseLibraryHistoryService
{
    // Readers for one column of an RPC row; a missing or null column reads as null, false, 0 or Guid.Empty.

    private static JsonElement? Column(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value
            : null;

    private static DateTimeOffset? ReadDate(JsonElement row, string name) =>
        Column(row, name) is { ValueKind: JsonValueKind.String } value && value.TryGetDateTimeOffset(out var date) ? date : null;

    private static string? ReadText(JsonElement row, string name) =>
        Column(row, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static bool ReadBool(JsonElement row, string name) =>
        Column(row, name) is { ValueKind: JsonValueKind.True };

    private static int ReadInt(JsonElement row, string name) =>
        Column(row, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : 0;

    private static Guid ReadGuid(JsonElement row, string name) =>
        Column(row, name) is { ValueKind: JsonValueKind.String } value && value.TryGetGuid(out var id) ? id : Guid.Empty;
}
