namespace AlmeBex.Services.Editing;

/// <summary>What replacing a page's image returns: everything needed to flip a page's
/// media reference from the old blob to the new one, atomically. Carries the new blob's path, the
/// bumped document <c>version</c>, the public URL, and the <c>![alt](url)</c> reference text.</summary>
public sealed record ReplaceImageResult(string BlobPath, int Version, string ImageUrl, string ReferenceText);
