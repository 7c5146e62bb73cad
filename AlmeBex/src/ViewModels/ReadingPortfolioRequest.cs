namespace AlmeBex.ViewModels;

/// <summary>
/// Identifies the reader whose reading portfolio is requested.
/// </summary>
public sealed record ReadingPortfolioRequest(Guid ReaderId);
