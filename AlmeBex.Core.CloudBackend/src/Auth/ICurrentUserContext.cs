using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Supplies the signed-in family context that the repository stamps onto every
/// ownership-bearing write (books_index, book_progress, sessions, analyses).
/// </summary>
public interface ICurrentUserContext
{
    /// <summary>
    /// These are non-nullable, so check IsAuthenticated before stamping them onto a write.
    /// </summary>
    Guid UserId { get; }
    Guid FamilyId { get; }
    UserRole Role { get; }
    bool IsAuthenticated { get; }
}
