using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.Teaching;
namespace AlmeBex.ViewModels;

/// <summary>How a comment reads once the names stop doing the talking — the classroom lens.</summary>
public static class CommentAuthorship
{
	/// <summary>
	/// The signed-in account as a comment author: a teacher writes through the classroom (guardian) lens, a reader
	/// or their family as the learner's side; null when no one is signed in.
	/// </summary>
	public static CommentAuthorKind? Of(IAuthService auth) =>
		auth.CurrentUserId is null ? null
			: auth.CurrentRole is UserRole.Teacher ? CommentAuthorKind.GuardianLens : CommentAuthorKind.Learner;

	/// <summary>null = show attribution; non-null = the lens the comments are read through.</summary>
	public static async Task<CommentAuthorKind?> Resolve(
		IAuthService auth,
		IUserRepository users,
		IReaderAccessGrantRepository grants,
		ILogger logger)
	{
		// Any failure in the user or grant lookup ends up in the catch below, so errors fall back
		// to attribution.
		try
		{
			var self = auth.CurrentUser;
			if (self != null)
			{
				// A grant naming this account as the student puts it under the guardian lens.
				var mine = await grants.ListForReaderAsync(self.Id);
				// One matching grant is enough. With no grants, names stay shown.
				return mine.Any(g => g.ReaderId == self.Id)
					? CommentAuthorKind.GuardianLens
					: null;
			}

			// No bound profile: nothing marks this account as supervised.
			return null;
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Comment lens: could not resolve this account — showing names, not pseudonyms");
			return null;
		}
	}
}
