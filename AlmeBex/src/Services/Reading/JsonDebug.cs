using System.Diagnostics;
using System.Text.Json;

namespace AlmeBex.Services.Reading;

public static class JsonDebug
{
    /// <summary>Writes a timing mark to the debug output as one JSON line.</summary>
    public static void Timing(string message) =>
        Debug.WriteLine(JsonSerializer.Serialize(new { at = DateTimeOffset.Now, timing = message }));
}
