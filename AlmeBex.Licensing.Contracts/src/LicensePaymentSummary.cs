namespace AlmeBex.Licensing.Contracts;

/// <summary>A family's payment surface: its kind, the method currently on file, and
/// the latest outcome with its time.</summary>
public sealed record LicensePaymentSummary(
    LicensePaymentKind Kind,
    string? Method,
    string? Outcome,
    DateTimeOffset? At);
