namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>A word a reader skips in one book: its normalised key and the stored word text.</summary>
public sealed record SkippedWordEntry(string Key, string WordText);
