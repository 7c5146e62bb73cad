using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlmeBex.Core.CloudBackend;

/// <summary>
/// Classifies a Postgrest exception into (code, message, hint, details) by
/// reading the JSON error body the exception carries. Also decodes the
/// refusal code and its arguments from a hint.
/// </summary>
public static class PostgrestError
{
    /// <summary>
    /// Marker a refusal carries at the start of its <c>hint</c>. It comes before
    /// the stable, untranslated code and the <c>:</c>-separated substitution
    /// values, e.g. <c>zr:payload_too_large:5:50</c>. The client localizes
    /// the code and renders it with those values.
    /// </summary>
    public const string RefusalHintPrefix = "zr:";

    /// <summary>
    /// A refusal code is a stable lower_snake_case identifier, not prose.
    /// </summary>
    private static readonly Regex CodeShape = new("^[a-z][a-z0-9_]*$", RegexOptions.None, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Walks the exception and then each inner exception, outermost first. For each field, the
    /// first link that supplies it wins. Links whose message is not a JSON object are skipped, and
    /// if none is, all four fields come back null.
    /// </summary>
    public static PostgrestErrorInfo Classify(Exception ex)
    {
        string? code = null, message = null, hint = null, details = null;
        for (Exception? link = ex; link is not null; link = link.InnerException)
        {
            var body = link.Message;
            // The whitespace check guarantees TrimStart leaves at least one character, so [0] is
            // in range.
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{') continue;
            JsonObject? json;
            // A message that starts with { but does not parse is skipped, not thrown.
            try { json = JsonNode.Parse(body) as JsonObject; }
            catch (JsonException) { continue; }
            if (json is null) continue;

            // `code` may be a JSON string or a number; either is kept as text.
            if (code is null && json["code"] is { } codeNode)
            {
                var raw = codeNode.ToString();
                if (!string.IsNullOrWhiteSpace(raw)) code = raw;
            }
            message ??= JsonNodeRead.GetString(json, "message");
            hint ??= JsonNodeRead.GetString(json, "hint");
            details ??= JsonNodeRead.GetString(json, "details");
        }
        return new PostgrestErrorInfo(code, message, hint, details);
    }

    /// <summary>
    /// The stable, untranslated code for a refusal, decoded from its hint:
    /// <see cref="RefusalHintPrefix"/> text followed by the code and zero or
    /// more <c>:arg</c> values (see <see cref="RefusalArgsOf"/>), or a
    /// <c>{"code":..}</c> JSON object. Returns null when the hint doesn't carry
    /// a refusal code at all.
    /// </summary>
    public static string? RefusalCodeOf(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint)) return null;

        var trimmed = hint.Trim();
        if (trimmed.StartsWith(RefusalHintPrefix, StringComparison.Ordinal))
        {
            var parts = trimmed.Split(':');
            // "zr:" splits to ["zr"], so the code sits at index 1. For example,
            // zr:payload_too_large:5:50 gives ["zr","payload_too_large","5","50"]. A bare "zr:"
            // yields an empty code, which fails CodeShape and returns null.
            var prefixParts = RefusalHintPrefix.Split(':', StringSplitOptions.RemoveEmptyEntries).Length;
            var refusalCode = parts.Length > prefixParts ? parts[prefixParts] : string.Empty;
            return CodeShape.IsMatch(refusalCode) ? refusalCode : null;
        }
        // trimmed is non-empty here. A hint that is neither prefixed nor a JSON object carries no
        // code.
        if (trimmed[0] != '{') return null;
        try
        {
            // Only a string code counts, so a numeric "code" gives null.
            var raw = JsonNodeRead.GetString(JsonNode.Parse(trimmed), "code");
            return raw is not null && CodeShape.IsMatch(raw) ? raw : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Substitution values for the client-rendered refusal, in order: one per
    /// <c>:</c> segment after the code in the hint, e.g.
    /// <c>zr:payload_too_large:5:50</c> → ["5","50"]. Empty when the code
    /// carries none, or when the hint holds no <see cref="RefusalHintPrefix"/>.
    /// </summary>
    public static IReadOnlyList<string> RefusalArgsOf(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint)) return [];
        var trimmed = hint.Trim();
        if (!trimmed.StartsWith(RefusalHintPrefix, StringComparison.Ordinal)) return [];
        // After the prefix, parts[0] is the code and every later segment is an argument, empty
        // ones included. For example, zr:x::7 gives ["","7"]. Arguments are returned even when
        // RefusalCodeOf rejects the code.
        var rest = trimmed[RefusalHintPrefix.Length..];
        var parts = rest.Split(':');
        return parts.Length < 2 ? [] : parts[1..];
    }
}

/// <summary>
/// Reads fields off a <see cref="JsonNode"/> without throwing on a mismatch:
/// returns null when the node, shape, or value kind doesn't match.
/// </summary>
internal static class JsonNodeRead
{
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    public static string? Serialize(JsonNode? node)
    {
        if (node is null) return null;
        try { return node.ToJsonString(Compact); }
        catch (InvalidOperationException) { return null; }
    }

    public static string? Kind(JsonNode? node)
    {
        if (node is null) return null;
        return node.GetValueKind() switch
        {
            JsonValueKind.String => "String",
            JsonValueKind.True or JsonValueKind.False => "Boolean",
            JsonValueKind.Number => "Number",
            JsonValueKind.Array => "Array",
            JsonValueKind.Object => "Object",
            JsonValueKind.Null => "Null",
            JsonValueKind.Undefined => "Undefined",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Numbers, booleans and explicit JSON nulls all give null, never their text.
    /// </summary>
    public static string? GetString(JsonNode? parent, string key)
    {
        if (parent is not JsonObject obj) return null;
        if (!obj.TryGetPropertyValue(key, out var node) || node is null) return null;
        return node.GetValueKind() == JsonValueKind.String
            ? node.GetValue<string>()
            : null;
    }
}
