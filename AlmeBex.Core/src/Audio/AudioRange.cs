namespace AlmeBex.Core.Audio;

/// <summary>A span of a recording, from <see cref="Start"/> to <see cref="End"/>.</summary>
public readonly record struct AudioRange(TimeSpan Start, TimeSpan End)
{
    public TimeSpan Length => End - Start;
}
