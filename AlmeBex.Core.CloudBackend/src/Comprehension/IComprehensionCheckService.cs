using AlmeBex.Core.Comprehension;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Comprehension;

/// <summary>
/// The adapter between the platform-free <see cref="ComprehensionItem"/>
/// domain and the backend's transport contract. Callers see plain
/// <see cref="ComprehensionItem"/>s only.
/// </summary>
public interface IComprehensionCheckService
{
    /// <summary>
    /// Generates reading-comprehension questions for <paramref name="text"/> (book,
    /// chapter, or page -- the caller decides).
    /// </summary>
    /// <param name="language">The text's language.</param>
    /// <param name="uiLanguage">Language of the questions and answers themselves, not
    /// necessarily <paramref name="language"/>.</param>
    /// <param name="readingGrade">Optional leveling hint.</param>
    /// <param name="bookTitle">The book title, when scope is a book.</param>
    Task<IReadOnlyList<ComprehensionItem>> GenerateAsync(string text, string language,
        string uiLanguage, int? readingGrade = null, string? bookTitle = null,
        int questionCount = 3, CancellationToken ct = default);
}
