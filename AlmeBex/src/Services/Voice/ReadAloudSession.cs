namespace AlmeBex.Services.Voice;

/// <summary>
/// Cancel primitive that can say "the session changed" for read-aloud: a
/// session generation paired with the session's copyable
/// <see cref="Token"/>, which participant chains take unchanged.
/// Equality and hash are over both values.
/// </summary>
public readonly record struct ReadAloudSession(int Generation, CancellationToken Token);
