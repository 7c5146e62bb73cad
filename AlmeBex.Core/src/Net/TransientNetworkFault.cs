/*
 * Marks failed requests as repeatable only for a small set of transport faults, and defines an
 * exception that keeps the operation, host and reason phrase of a failed HTTP call. IsTransient
 * walks the exception and its inner exceptions. At each level it asks MatchesTransientMessage
 * whether the message names a listed error domain followed by a comma and carries a "(Code = n)"
 * whose n is in TransientErrorCodes. It asks this directly, and also through
 * IsTransientNativeException for exceptions whose type descends from the Foundation error type.
 * Nothing is stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace AlmeBex.Core.Net;

/// <summary>Typed network failure that carries the operation, host, and native status.</summary>
public sealed class HttpRequestFailedException(
    string operation,
    string host,
    int statusCode,
    string reasonPhrase,
    Exception? inner = null)
    : HttpRequestException($"{operation} to {host} returned {statusCode}: {reasonPhrase}", inner)
{
    /// <summary>
    /// Operation, host and reason phrase stay readable as properties; the status code here goes
    /// only into the message text.
    /// </summary>
    public string Operation { get; } = operation;
    public string Host { get; } = host;
    public string ReasonPhrase { get; } = reasonPhrase;
}

/// <summary>
/// Determines whether a failed request is safe to repeat. Only transient
/// transport faults qualify; timeouts, TLS failures, and HTTP status errors remain visible.
/// </summary>
public static class TransientNetworkFault
{
    // Low-level NSURLSession faults surface from HttpClient as HttpRequestException wrapping
    // this .NET binding type. Keep that mapping centralized so every caller retries
    // the same transient transport family without making unrelated platform failures retryable.
    private const int MaxSuppressedErrorDepth = 8;
    private const string AppleErrorExceptionTypeName = "Foundation.NSErrorException";

    private static readonly HashSet<int> TransientErrorCodes = new()
    {
        NsUrlError.NotConnectedToInternet,
        NsUrlError.NetworkConnectionLost,
        NsUrlError.CannotConnectToHost,
        NsUrlError.CannotFindHost,
        NsUrlError.DnsLookupFailed,
    };

    private static readonly Regex AppleErrorCode =
        new(@"\(Code =\s*(-?\d+)\)", RegexOptions.Compiled);

    private static readonly string[] TransientAppleDomains =
    {
        "NSURLErrorDomain",
        "kCFErrorDomainCFNetwork",
    };

    public static bool IsTransient(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        // At most eight levels of the InnerException chain are checked; a matching fault nested
        // deeper is reported as not transient.
        for (var depth = 0; current is not null && depth < MaxSuppressedErrorDepth; depth++)
        {
            if (IsTransientNativeException(current)
                || MatchesTransientMessage(current.Message, TransientErrorCodes))
                return true;

            current = current.InnerException;
        }

        return false;
    }

    private static bool IsTransientNativeException(Exception exception)
    {
        // Walking base types means subclasses of the Foundation error type also qualify, but only
        // if their message passes the same domain and code test.
        return HasAncestorTypeNamed(exception.GetType(), AppleErrorExceptionTypeName)
            && MatchesTransientMessage(exception.Message, TransientErrorCodes);
    }

    private static bool HasAncestorTypeNamed(Type? type, string expectedName)
    {
        for (var depth = 0; type is not null && depth < MaxSuppressedErrorDepth; depth++)
        {
            if (string.Equals(type.FullName, expectedName, StringComparison.Ordinal))
                return true;

            type = type.BaseType;
        }

        return false;
    }

    private static bool MatchesTransientMessage(string message, HashSet<int> transientErrorCodes)
    {
        if (string.IsNullOrEmpty(message))
            return false;

        var isTransientDomain = false;
        for (var domainIndex = 0; domainIndex < TransientAppleDomains.Length; domainIndex++)
        {
            var domain = TransientAppleDomains[domainIndex];
            // Only the first occurrence of each domain name in the message is examined.
            var domainPosition = message.IndexOf(domain, StringComparison.Ordinal);
            if (domainPosition < 0)
                continue;

            var separatorPosition = domainPosition + domain.Length;
            while (separatorPosition < message.Length && char.IsWhiteSpace(message[separatorPosition]))
                separatorPosition++;

            // A domain counts only when its next non-space character is a comma, so
            // "NSURLErrorDomain ," qualifies and "NSURLErrorDomainX" does not.
            if (separatorPosition < message.Length && message[separatorPosition] == ',')
            {
                isTransientDomain = true;
                break;
            }
        }

        // The first "(Code = n)" in the message decides; n may be negative. A listed domain with
        // no code, or with a code outside the set, is not transient.
        return isTransientDomain
            && AppleErrorCode.Match(message) is { Success: true } code
            && transientErrorCodes.Contains(int.Parse(code.Groups[1].Value));
    }
}
