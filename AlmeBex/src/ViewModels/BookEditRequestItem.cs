/*
 * Holds one suggested book edit for display, with a helper that lists a JSON object's property
 * names as a comma-separated summary.
 */
using System;
using System.Runtime.CompilerServices;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

public sealed class BookEditRequestItem
{
    private readonly string approvalState;
    private readonly string rejectionState;

    public Guid Id { get; init; }

    public Guid BookId { get; init; }

    public DateTimeOffset SuggestedAt { get; init; }

    public string FieldsSummary { get; init; }

    public string Reason { get; init; }

    /// <summary>The proposed fields' names, "Title, Author"; null when the JSON names none.</summary>
    public static string? SummarizeFields(string proposedFieldsJson)
    {
        // Blank or null input is parsed as "{}", so it yields null instead of throwing; malformed
        // JSON still throws.
        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(proposedFieldsJson) ? "{}" : proposedFieldsJson);
        // A root that is not an object gives no names, so "[1,2]" returns null.
        var names = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? doc.RootElement.EnumerateObject().Select(p => p.Name).ToList()
            : [];
        return names.Count == 0 ? null : string.Join(", ", names);
    }
}
