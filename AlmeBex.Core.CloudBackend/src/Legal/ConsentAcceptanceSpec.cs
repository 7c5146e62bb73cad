namespace AlmeBex.Core.CloudBackend.Legal;

/// <summary>A legal document version every signed-in user must accept.</summary>
public sealed record ConsentAcceptanceSpec(string DocType, string Version, string DisplayName, string? ArtifactUri)
{
    /// <summary>The documents in force; a new version here prompts everyone again.</summary>
    public static IReadOnlyList<ConsentAcceptanceSpec> All { get; } =
    [
        new("terms", "1", "Terms of Use", null),
        new("privacy", "1", "Privacy Policy", null),
    ];
}
