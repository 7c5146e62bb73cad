/*
 * Bundles a session, its reader and the book title for one report.
 */
namespace AlmeBex.ViewModels;

public sealed record OralSessionReportRequest(Guid SessionId, Guid ReaderId, string ReaderName,
    string BookTitle);
