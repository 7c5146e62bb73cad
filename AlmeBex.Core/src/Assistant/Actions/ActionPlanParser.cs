using System.Text.Json;

namespace AlmeBex.Core.Assistant.Actions;

/// <summary>Validates assistant-proposed action plans.</summary>
public static class ActionPlanParser
{
  /// <summary>
  /// Roles combine as bit flags: MustBeAbsentOrNull is 1, DirectoryIfPresent is 2.
  /// </summary>
  [Flags]
  private enum PathRole
  {
    Required,
    MustBeAbsentOrNull,
    DirectoryIfPresent,
  }

  /// <summary>
  /// Reads a plan of the shape <c>{"summary": "...", "actions": [{"type": "rename_book", "bookId": "...",
  /// "bookTitle": "...", "title": "..."}]}</c>. An action of an unknown type, or without a book id or a
  /// new title, is dropped and named in <see cref="ActionPlanParseResult.Dropped"/>.
  /// </summary>
  public static ActionPlanParseResult Parse(string json)
  {
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    var summary = root.TryGetProperty("summary", out var s) ? s.GetString() ?? string.Empty : string.Empty;
    var actions = new List<LibraryAction>();
    var dropped = new List<string>();
    if (root.TryGetProperty("actions", out var list) && list.ValueKind == JsonValueKind.Array)
    {
      foreach (var item in list.EnumerateArray())
      {
        string? Text(string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var type = Text("type");
        if (type == "rename_book" && Guid.TryParse(Text("bookId"), out var bookId) && Text("title") is { Length: > 0 } title)
          actions.Add(new RenameBookAction(bookId, title) { Title = $"{Text("bookTitle") ?? "A book"} → {title}" });
        else
          dropped.Add(item.GetRawText());
      }
    }
    return new ActionPlanParseResult(new LibraryActionPlan(summary, actions), dropped);
  }
}
