using Microsoft.Extensions.Logging;
using AlmeBex.Core.Assistant.Actions;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Services.Editing;

/// <summary>
/// Resolves assistant session-cleanup requests into concrete <see cref="DeleteSessionAction"/>s.
///
/// Option 3 split the AI's job from the data-filtering job: the model now only translates the user's phrase
/// into criteria (see <c>CleanupCriteria</c>), and this service does the deterministic filtering against
/// actual rows. Doing this in C# instead of leaning on the model means the AI can't hallucinate an empty
/// session id, can't second-guess a delete the user already confirmed, and reports something concrete when
/// nothing matched ("no flashcard sessions in May 2026" instead of a silent no-op).
/// </summary>
public sealed class SessionCleanupResolver
{
    /// <summary>
    /// One repository for each kind of row the resolver filters against: sessions, flashcard
    /// sessions and game results.
    /// </summary>
    private readonly ISessionRepository _sessions;
    private readonly IFlashcardSessionRepository _flashcards;
    private readonly IGameResultRepository _games;
    private readonly IUserRepository _users;
    private readonly IBookRepository _books;
    private readonly ILogger<SessionCleanupResolver> _logger;

    /// <summary>
    /// Only data-access dependencies and a logger are injected, with no model client. Matching
    /// criteria to rows therefore stays deterministic, as the summary requires.
    /// </summary>
    public SessionCleanupResolver(
        ISessionRepository sessions,
        IFlashcardSessionRepository flashcards,
        IGameResultRepository games,
        IUserRepository users,
        IBookRepository books,
        ILogger<SessionCleanupResolver> logger)
    {
        _sessions = sessions;
        _flashcards = flashcards;
        _games = games;
        _users = users;
        _books = books;
        _logger = logger;
    }
}
