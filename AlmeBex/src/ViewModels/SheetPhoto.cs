namespace AlmeBex.ViewModels;

/// <summary>One full spelling-sheet photo: its URL, its blob path, and
/// whether it can be reverted.</summary>
public sealed record SheetPhoto(string Url, string BlobPath, bool CanRevert = false);
