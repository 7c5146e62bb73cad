using AlmeBex.Core.Tables;

namespace AlmeBex.Telemetry;

/// <summary>A finished book import as a telemetry event: counts and the language, never the title.</summary>
public sealed record BookImported(int Pages, string Language, string Result);

public static class BookImportTelemetry
{
    public static BookImported Event(BookItem book, int pages, TelemetryResult result) =>
        new(pages, book.Language ?? "und", result.ToString());
}
