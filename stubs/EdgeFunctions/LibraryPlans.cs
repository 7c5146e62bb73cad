// Local stand-in for the assistant's library planning: when the message asks to rename a book it names
// ("rename "The Cat" to "The Black Cat""), and that book is among the books the app offered in its client
// actions, the reply carries an action plan for it, computed from the request alone.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EdgeFunctions;

public static partial class LibraryPlans
{
    /// <summary>The plan's JSON, or null when the message asks for no library action on an offered book.</summary>
    public static string? FromRequest(string message, string? clientActions)
    {
        if (string.IsNullOrEmpty(clientActions)) return null;
        var books = JsonNode.Parse(clientActions)?["books"]?.AsArray() ?? [];
        var actions = new JsonArray();
        foreach (Match m in Rename().Matches(message))
        {
            var book = books.FirstOrDefault(b => string.Equals((string?)b?["title"], m.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (book is null) continue;
            actions.Add(new JsonObject
            {
                ["type"] = "rename_book",
                ["bookId"] = (string?)book["id"],
                ["bookTitle"] = (string?)book["title"],
                ["title"] = m.Groups[2].Value.Trim(),
            });
        }
        if (actions.Count == 0) return null;
        var summary = string.Join("; ", actions.Select(a => $"Rename \"{a!["bookTitle"]}\" to \"{a["title"]}\""));
        return new JsonObject { ["summary"] = summary + ".", ["actions"] = actions }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    [GeneratedRegex(@"rename\s+(?:the\s+book\s+)?[""“](.+?)[""”]\s+(?:to|as)\s+[""“](.+?)[""”]", RegexOptions.IgnoreCase)]
    private static partial Regex Rename();
}
