namespace AlmeBex.Core.CloudBackend.Data;

/// <summary>Cloud state mirrored for synchronous readers; null until something has mirrored it.</summary>
public static class CloudMirror
{
    public static FamilyCover? Subscription { get; set; }
}

/// <summary>Whether a parent's subscription covers the whole family.</summary>
public sealed record FamilyCover(bool IsFamilyCovered, Guid? CoveringParentUserId);
