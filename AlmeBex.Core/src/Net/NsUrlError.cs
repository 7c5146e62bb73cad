/*
 * Named negative NSURLErrorDomain codes, compared with an error's code, for lost connections,
 * unreachable hosts and failed DNS lookups.
 */
namespace AlmeBex.Core.Net;

/// <summary>The NSURLErrorDomain codes the transient check needs.</summary>
internal static class NsUrlError
{
    public const int CannotFindHost = -1003;
    public const int CannotConnectToHost = -1004;
    public const int NetworkConnectionLost = -1005;
    public const int DnsLookupFailed = -1006;
    public const int NotConnectedToInternet = -1009;
}
