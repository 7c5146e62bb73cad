namespace AlmeBex.Core.Leveling;

/// <summary>The player a ranking is read for; a null id ranks with no "you" row.</summary>
public sealed record Player(Guid? Id);
