namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Storage buckets the repositories upload into by name.</summary>
public static class BlobContainers
{
    public const string VocabRecordings = "vocab-recordings";
}
