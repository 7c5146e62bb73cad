using AlmeBex.Core.Ai;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// A cloud enrichment call failed in a way callers can act on: the edge function
/// returned a non-2xx status (<see cref="EdgeFunctionClient"/>) or the function
/// couldn't even be reached (<see cref="StatusCode"/> is null). Its
/// interpretation — retry, "not ready", "busy", a hard error — belongs to the
/// caller, not to HTTP plumbing. <see cref="RetryAfter"/> carries the
/// server-suggested backoff for a 429, so callers stop guessing from a status code.
/// </summary>
public sealed class EnrichmentException : Exception
{
    /// <summary>
    /// Each property is backed by a readonly field that only its init accessor sets. An instance is
    /// filled in by an object initializer and cannot change after it is thrown.
    /// </summary>
    private readonly int? _statusCode;
    private readonly TimeSpan? _retryAfter;
    private readonly string? _serverError;
    private readonly string? _serverErrorCode;
    /// <summary>
    /// Starts empty, and the init accessor turns a null into an empty array, so ServerErrorArgs is
    /// never null.
    /// </summary>
    private readonly IReadOnlyList<string> _serverErrorArgs = Array.Empty<string>();
    private readonly AiLimitDetails? _limit;
    /// <summary>
    /// Disclosed here and a null purpose below are the values a failure from a gate-less
    /// construction carries.
    /// </summary>
    private readonly AiGateOutcome _aiConsent = AiGateOutcome.Disclosed;
    private readonly AiPurpose? _aiPurpose;
    /// <summary>
    /// False unless set. A refusal has to set it explicitly to ask for a refusal-log row.
    /// </summary>
    private readonly bool _reportRefusal;

    /// <summary>HTTP status, or <c>null</c> when the function could not be
    /// reached (network failure, timeout).</summary>
    public int? StatusCode
    {
        get => _statusCode;
        init => _statusCode = value;
    }

    public EnrichmentException(string message, Exception? inner = null) : base(message, inner) { }

    /// <summary>
    /// Server-suggested backoff for a 429, from the response's Retry-After
    /// header only (the numeric Retry-After BODY field means the reset
    /// timestamp). Callers map null to their CLASS-specific fixed backoff —
    /// rate limits must never be hammered on the transient ladder.
    /// </summary>
    public TimeSpan? RetryAfter
    {
        get => _retryAfter;
        init => _retryAfter = value;
    }

    /// <summary>The function's machine-readable failure code (the body's
    /// `error` field). Closed set per function — callers switch on it
    /// (`not_ready`, `adding_to_cloud`, `deferred`, `busy`, …) rather than
    /// parsing the message.</summary>
    public string? ServerError
    {
        get => _serverError;
        init => _serverError = value;
    }

    /// <summary>Stable code for a client-normalised safety limit, used when a
    /// limit object is present but the legacy human message is unavailable.</summary>
    public string? ServerErrorCode
    {
        get => _serverErrorCode;
        init => _serverErrorCode = value;
    }

    /// <summary>Opaque values for the current client's locale catalogue.</summary>
    public IReadOnlyList<string> ServerErrorArgs
    {
        get => _serverErrorArgs;
        // A null assignment is turned into an empty array, so callers can enumerate the args
        // without a null check.
        init => _serverErrorArgs = value ?? Array.Empty<string>();
    }

    /// <summary>The free tier's per-day generation ceiling — present when the host
    /// billed the call to the shared daily pool. Lets the caller say the RIGHT
    /// thing (“free limit reached”) instead of the generic busy message.</summary>
    public AiLimitDetails? Limit
    {
        get => _limit;
        init => _limit = value;
    }

    /// <summary>The local consent gate's refusal. Default
    /// <see cref="AiGateOutcome.Disclosed"/> for a gate-less construction.</summary>
    public AiGateOutcome AiConsent
    {
        get => _aiConsent;
        init => _aiConsent = value;
    }

    /// <summary>The flow being refused — <c>null</c> for a gate-less construction.</summary>
    public AiPurpose? AiPurpose
    {
        get => _aiPurpose;
        init => _aiPurpose = value;
    }

    /// <summary>The refusal still wants a local refusal-log row.</summary>
    public bool ReportRefusal
    {
        get => _reportRefusal;
        init => _reportRefusal = value;
    }
}
