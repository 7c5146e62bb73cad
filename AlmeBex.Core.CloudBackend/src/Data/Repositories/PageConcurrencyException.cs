using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Thrown by <see cref="IPageRepository.SaveAsync" /> / <see cref="IPageRepository.DeleteAsync" />
/// when a page was changed concurrently.
/// </summary>
public sealed class PageConcurrencyException : Exception
{
	/// <summary>Page id involved in the conflict.</summary>
	public Guid PageId { get; }

	/// <summary>The version the caller thought was current.</summary>
	public int ExpectedVersion { get; }

	/// <summary>The version on the server when the conflict was detected.</summary>
	public int ActualVersion { get; }

	/// <summary>The server's current state of the row, so the UI can branch on it.</summary>
	public Page CurrentServerPage { get; }
}
