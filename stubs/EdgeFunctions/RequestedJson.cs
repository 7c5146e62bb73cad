// Local stand-in for the product's text model (no model runs here): an instruction that asks for bare JSON is answered with that JSON, each field filled from the instruction's own "label: value" line that the field's placeholder names.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EdgeFunctions;

public static partial class Text
{
    /// <summary>
    /// The JSON object the instruction's template asks for, or null when it asks for none. A field's placeholder
    /// (e.g. "英文标题") names the line it comes from by that line's label ending ("课文标题：…" ends in "标题").
    /// </summary>
    public static string? RequestedJson(string message)
    {
        var template = Regex.Matches(message, @"\{[^{}]*\}").LastOrDefault();
        if (template is null || !message.Contains("JSON", StringComparison.OrdinalIgnoreCase)) return null;
        var lines = message[..template.Index].Split('\n')
            .Select(line => Regex.Match(line.Trim(), @"^([^""{}]+?)[：:]\s*(.*)$"))
            .Where(m => m.Success && m.Groups[1].Value.Length >= 2)
            .Select(m => (Label: m.Groups[1].Value.Trim(), Value: m.Groups[2].Value.Trim()))
            .ToList();
        var answer = new Dictionary<string, string>();
        foreach (Match field in Regex.Matches(template.Value, @"""(\w+)""\s*:\s*""([^""]*)"""))
        {
            var placeholder = field.Groups[2].Value;
            answer[field.Groups[1].Value] = lines.FirstOrDefault(l => placeholder.Contains(l.Label[^2..])).Value ?? "";
        }
        return answer.Count == 0 ? null : JsonSerializer.Serialize(answer, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
