using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// A profile read that tells a server-confirmed absence (Missing) from a failed read (Unavailable).
/// </summary>
public sealed record ReaderProfileLookup(ReaderProfile? Profile, bool IsAvailable)
{
    public static ReaderProfileLookup Missing { get; } = new(null, true);
    public static ReaderProfileLookup Unavailable { get; } = new(null, false);
    public static ReaderProfileLookup Present(ReaderProfile profile) => new(profile, true);
}
