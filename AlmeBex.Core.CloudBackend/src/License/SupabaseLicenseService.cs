using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Licensing.Contracts;
using Tier = AlmeBex.Licensing.Contracts.Tier;

namespace AlmeBex.Core.CloudBackend.License;

/// <summary>
/// Queries the Supabase `licenses` table for the caller's license. Returns
/// Free when:
/// - not signed in
/// - no license row exists
/// - row exists but status='free'
///
/// Entitlement write-back (client → Supabase) is not handled here.
/// </summary>
public sealed partial class SupabaseLicenseService(Supabase.Client supabase, IAuthService auth)
        : ILicenseService
{
    /// <summary>
    /// Free is returned when there is no family id, when the query throws
    /// InvalidOperationException, or on a 406. Any other PostgrestException or transport error
    /// propagates to the caller.
    /// </summary>
    public async Task<LicenseInfo> GetAsync(CancellationToken ct = default)
    {
        // Licenses are looked up by family id, not user id. Without a family id, no query is made.
        var familyId = await auth.GetFamilyIdAsync();
        if (familyId is null) return LicenseInfo.Free;

        try
        {
            var response = await supabase
                .From<SupabaseLicenseRow>()
                .Where(r => r.FamilyId == familyId)
                .Get(ct);
            return MapRow(response.Model);
        }
        catch (InvalidOperationException)
        {
            // Unexpected multiple-row state.
            return LicenseInfo.Free;
        }
        catch (PostgrestException ex) when (ex.StatusCode == 406)
        {
            // Row not found — expected for unpaired users.
            return LicenseInfo.Free;
        }
    }

    /// <summary>
    /// No row reads as Free. Otherwise the row is copied as it is, with the stored status spelled as
    /// its <see cref="LicenseStatuses"/> constant (unknown statuses read as None), so that
    /// <see cref="LicenseInfo.IsValid"/> judges it.
    /// </summary>
    private static LicenseInfo MapRow(SupabaseLicenseRow? row) => row is null
        ? LicenseInfo.Free
        : new LicenseInfo
        {
            FamilyId = row.FamilyId,
            Tier = row.Tier,
            ValidUntil = row.ValidUntil,
            Status = KnownStatuses.FirstOrDefault(s => string.Equals(s, row.Status, StringComparison.OrdinalIgnoreCase))
                ?? LicenseStatuses.None,
            Source = row.Source,
            DeleteAfter = row.DeleteAfter,
        };

    private static readonly string[] KnownStatuses =
    [
        LicenseStatuses.Active, LicenseStatuses.Suspended, LicenseStatuses.Revoked,
        LicenseStatuses.Manual, LicenseStatuses.Trialing, LicenseStatuses.None,
    ];
}

/// <summary>
/// Tier and Status default to "free", so an instance missing those values reads as free.
/// </summary>
[Table("licenses")]
internal class SupabaseLicenseRow : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("family_id")]
    public Guid FamilyId { get; set; }

    [Column("tier")]
    public string Tier { get; set; } = "free";

    [Column("valid_until")]
    public DateTimeOffset? ValidUntil { get; set; }

    [Column("status")]
    public string Status { get; set; } = "free";

    [Column("source")]
    public string Source { get; set; } = "";

    [Column("delete_after")]
    public DateTimeOffset? DeleteAfter { get; set; }
}
