using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// Exact, normalised addresses whose accounts count as internal. Internal traffic is matched by
/// the whole address, never by the bare domain an unrelated customer may share.
/// </summary>
public static class InternalAccounts
{
    /// <summary>
    /// Exact addresses that the owner marked as internal. None from the store's review account,
    /// which real subscribers also receive.
    /// </summary>
    private static readonly string[] PreUnavailableInternal =
    [
        "family-tester@internal.example",
        "team-tester@internal.example",
    ];

    /// <summary>True when the address, trimmed and compared without case, is on the internal list.</summary>
    public static bool IsInternal(string? email) =>
        email is not null && PreUnavailableInternal.Contains(email.Trim(), StringComparer.OrdinalIgnoreCase);
}
