using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>An invite into the caller's family: sent to <see cref="EmailInvite"/>, or a code to hand over when it is null.</summary>
public sealed record InviteDependantRequest(UserRole IntendedRole, string? EmailInvite = null);

public sealed record InviteDependantResponse(bool Ok, string? InviteCode);

public static class InviteDependantFunction
{
    public const string Name = "invite-dependant";

    public static Task<InviteDependantResponse> InviteDependantAsync(this EdgeFunctionClient client,
        InviteDependantRequest request, CancellationToken ct = default) =>
        client.InvokeAsync<InviteDependantRequest, InviteDependantResponse>(Name, request, ct);
}
