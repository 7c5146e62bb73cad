using System;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.Learning;

/// <summary>Whom the signed-in account learns for: itself (a reader's own account) or the readers it teaches.</summary>
public abstract record LearnerInfo;

/// <summary>The account reads for itself; its choices are kept per learner, keyed by <see cref="ReaderUserId"/>.</summary>
public sealed record TeachingSelf(Guid ReaderUserId) : LearnerInfo;

/// <summary>The account teaches other readers (a parent, a teacher); its choices are kept account-wide.</summary>
public sealed record NotTeachingSelf : LearnerInfo;

/// <summary>The signed-in app user, handed to <see cref="Ok"/> for use.</summary>
public sealed class CurrentUserResult(User user)
{
    public void Ok(Action<User> use) => use(user);
}

public static class LearnerAuthExtensions
{
    /// <summary>The signed-in app user; null while none is known.</summary>
    public static CurrentUserResult? GetCurrentUser(this IAuthService auth) =>
        auth.CurrentUser is { } user ? new CurrentUserResult(user) : null;

    /// <summary>A student's or an adult learner's account reads for itself; the other roles teach.</summary>
    public static LearnerInfo IsTeachingSelf(this IAuthService auth, User user) =>
        user.Role is UserRole.Student or UserRole.Adult ? new TeachingSelf(user.Id) : new NotTeachingSelf();
}
