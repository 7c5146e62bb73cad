namespace AlmeBex.Core.Ai;

/// <summary>
/// One event in the chain between a refusal and the cost cap being reached.
/// </summary>
/// <remarks>
/// Carries no account identifier, no figures beyond the cap itself and no
/// request detail, which is what keeps <see cref="AiSpendCapState"/> free of
/// any view type.
/// </remarks>
/// <param name="Task">Which kind of work stopped. Drives the words, not the
/// level of detail.</param>
/// <param name="EngineName">What it would have used instead, by the plain
/// name the person already recognises.</param>
/// <param name="ResetsAt">When the counting resets to zero, when known.</param>
/// <param name="CapUsd">How much was allowed before this stopped. Supplied
/// only when the cost cap has been reached; null otherwise.</param>
public sealed record AiFallbackNotice(
    AiFallbackTask Task,
    string EngineName,
    DateTimeOffset? ResetsAt = null,
    decimal? CapUsd = null);
