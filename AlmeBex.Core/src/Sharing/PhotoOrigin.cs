/*
 * Optional photo title and time; known if a non-blank title or time exists.
 */
using System;

namespace AlmeBex.Core.Sharing;

public readonly record struct PhotoOrigin(string? Title = null, DateTimeOffset? When = null)
{
    public static PhotoOrigin Unknown => default;

    public bool IsKnown => !string.IsNullOrWhiteSpace(Title) || When is not null;
}
