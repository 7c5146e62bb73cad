namespace AlmeBex.ViewModels;

/// <summary>Opens the word-list portfolio on one reader and list.</summary>
public sealed record WordListReportRequest(Guid ReaderId, Guid? BookId = null, int? SectionIndex = null);
