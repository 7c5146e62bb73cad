using System.Data.Common;
using System.Net.Sockets;
using Supabase.Postgrest.Exceptions;

namespace AlmeBex.Core.CloudBackend.Data.Sync;

/// <summary>Decides whether a failed server write is worth queuing for another try.</summary>
public static class OutboundWriteRetryPolicy
{
    /// <summary>Network and transient server failures retry; a refusal of the row itself (4xx) does not.</summary>
    public static bool IsRetryable(Exception ex) => ex switch
    {
        PostgrestException p => p.StatusCode is 408 or 429 or >= 500,
        HttpRequestException or TimeoutException or IOException or SocketException => true,
        DbException db => db.IsTransient,
        _ => ex.InnerException is { } inner && IsRetryable(inner),
    };

    public static string ReasonFor(Exception ex) => ex switch
    {
        PostgrestException p => $"server_{p.StatusCode}",
        TimeoutException => "timeout",
        _ => "network",
    };

    public static string? ErrorCodeFor(Exception ex) => (ex as PostgrestException)?.Code;
}
