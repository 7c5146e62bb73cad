using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Controls;
using Supabase.Gotrue.Exceptions;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.ViewModels;

/// <summary>
/// The outcome of one sign-in call: the auth service throws on a refusal, which becomes a failed
/// result carrying the server's message and, for a rate limit, its code and window.
/// </summary>
public sealed record AuthResult(bool Succeeded, string? Error = null, string? RateLimitCode = null, OneTimeCodeWindow? Window = null)
{
    public static async Task<AuthResult> Of(Func<Task> call)
    {
        try
        {
            await call();
            return new(true);
        }
        catch (EmailThrottledException e)
        {
            return new(false, e.Message, OneTimeCodeWindow.ThrottleCode,
                new OneTimeCodeWindow(DateTimeOffset.UtcNow, e.RetryAfter, OneTimeCodeWindow.DefaultTtl));
        }
        catch (GotrueException e)
        {
            return new(false, e.Message, e.Reason == FailureHint.Reason.UserTooManyRequests ? OneTimeCodeWindow.ThrottleCode : null);
        }
    }
}

/// <summary>When an emailed code may be sent again and when it expires, counted from its sending.</summary>
public readonly record struct OneTimeCodeWindow(DateTimeOffset SentAt, TimeSpan ResendRetryAfter, TimeSpan Ttl)
{
    public const string ThrottleCode = "over_email_send_rate_limit";
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan ResendPeriod = TimeSpan.FromSeconds(60);

    public static OneTimeCodeWindow Sent(DateTimeOffset at) => new(at, ResendPeriod, DefaultTtl);

    public static bool IsThrottleCode(string? code) => code == ThrottleCode;

    public DateTimeOffset ResendAvailableAt => SentAt + ResendRetryAfter;

    public DateTimeOffset ExpiresAt => SentAt + Ttl;

    /// <summary>Time left before a resend, <paramref name="elapsed"/> after the window opened.</summary>
    public TimeSpan ResendRemainingAt(TimeSpan elapsed) => ResendRetryAfter - elapsed;

    public TimeSpan ExpiryRemainingAt(TimeSpan elapsed) => Ttl - elapsed;
}

public static partial class Validators
{
    public const string EmailError = "Enter a valid email address.";

    private static readonly Dictionary<string, string> DomainFixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmial.com"] = "gmail.com", ["gmai.com"] = "gmail.com", ["gmail.co"] = "gmail.com",
        ["hotmial.com"] = "hotmail.com", ["outlok.com"] = "outlook.com", ["yahooo.com"] = "yahoo.com",
    };

    public static bool IsEmailValid(string email) => EmailPattern().IsMatch(email);

    /// <summary>The address with a mistyped common domain corrected; null when there is nothing to correct.</summary>
    public static string? SuggestEmailDomainFix(string email)
    {
        var at = email.LastIndexOf('@');
        return at > 0 && DomainFixes.TryGetValue(email[(at + 1)..], out var domain) ? email[..(at + 1)] + domain : null;
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
}

/// <summary>The server asks for a newer app before it lets this one sign in.</summary>
public static class AppUpdateRequired
{
    public const string Code = "app_update_required";

    public static bool IsUpdateRequired(string? code) => code == Code;
}

/// <summary>An account the server has disabled: the refusal is shown in a dialog.</summary>
public static class AccountBlocked
{
    public const string AccountDisabledCode = "user_banned";

    public static bool IsDisabledReason(string? error) =>
        error is not null && (error.Contains("banned", StringComparison.OrdinalIgnoreCase) || error.Contains("disabled", StringComparison.OrdinalIgnoreCase));

    public static bool IsBlockError(AuthResult result) =>
        result.RateLimitCode == AccountDisabledCode || IsDisabledReason(result.Error);

    public static async Task ShowAsync(string? error, string? code)
    {
        if (MainWindow.Instance?.Content?.XamlRoot is not { } root) return;
        await new ContentDialog
        {
            Title = "This account can't sign in",
            Content = error ?? "The account has been disabled.",
            CloseButtonText = "OK",
            XamlRoot = root,
        }.ShowAsync();
    }
}
