namespace AlmeBex.Core.CloudBackend.Asr;

/// <summary>Whether a failed transcription is worth trying again.</summary>
public enum EnrichmentFailureKind
{
    Transient,
    Permanent,
}

/// <summary>A transcription failed; <see cref="Kind"/> says whether another attempt can help.</summary>
public class EnrichmentFailedException(
    string message, EnrichmentFailureKind kind = EnrichmentFailureKind.Transient, Exception? inner = null)
    : Exception(message, inner)
{
    public EnrichmentFailureKind Kind { get; } = kind;
}

public sealed class TransientEnrichmentException(string message, Exception? inner = null)
    : EnrichmentFailedException(message, EnrichmentFailureKind.Transient, inner);

/// <summary>Outbound edge-function calls are held for now, e.g. while a cloud resync runs.</summary>
public sealed class EdgeFunctionOutboundAdmissionClosed(string message) : Exception(message);
