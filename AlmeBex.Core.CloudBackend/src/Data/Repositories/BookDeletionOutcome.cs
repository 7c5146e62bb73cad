/*
 * Tells whether removing a book deleted it or archived it.
 */
namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public enum BookDeletionOutcome
{
    Deleted,
    Archived,
}
