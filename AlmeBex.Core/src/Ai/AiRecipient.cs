namespace AlmeBex.Core.Ai;

/// <summary>
/// One business that receives a copy of what someone reads.
/// </summary>
/// <param name="Key">Stable identifier. Never shown to people.</param>
/// <param name="Name">The plain name we tell people.</param>
/// <param name="Country">Where it processes what it receives.</param>
/// <param name="Receives">What the note tells them it receives.</param>
public sealed record AiRecipient(
    string Key,
    string Name,
    string Country,
    string Receives);
