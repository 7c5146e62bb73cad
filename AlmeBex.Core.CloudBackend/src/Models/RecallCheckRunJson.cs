using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>The JSON form of a <see cref="RecallCheckRun"/> kept in the offline outbox.</summary>
public static class RecallCheckRunJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(RecallCheckRun run) => JsonSerializer.Serialize(run, Options);

    public static RecallCheckRun? Deserialize(string json) => JsonSerializer.Deserialize<RecallCheckRun>(json, Options);
}
