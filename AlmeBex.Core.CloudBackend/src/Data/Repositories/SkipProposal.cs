namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>A reader's proposal to skip a word, with the time it was made.</summary>
public sealed record SkipProposal(Guid ReaderId, string WordText, DateTimeOffset ProposedAt);
