namespace AlmeBex.Core.Tiering;

/// <summary>
/// What one Apple subscription product grants: a tier, kept as a <c>string</c>, and a seat count.
/// </summary>
public sealed record AppleEntitlement(string Tier, int Seats);
