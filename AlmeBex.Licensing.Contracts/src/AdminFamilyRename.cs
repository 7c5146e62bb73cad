/*
 * Defines the JSON contract for the remote call named by RpcName. Request keys carry a p_ prefix,
 * and Result returns the id, both names and a changed flag.
 */
using System;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

public static class AdminFamilyRename
{
    public const string RpcName = "admin_rename_family";

    public sealed record Request(
        [property: JsonPropertyName("p_family_id")] Guid FamilyId,
        [property: JsonPropertyName("p_name")] string Name
    );

    public sealed record Result(
        [property: JsonPropertyName("family_id")] Guid FamilyId,
        [property: JsonPropertyName("previous_name")] string PreviousName,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("changed")] bool Changed
    );
}
