namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Blob locations of a submitted worksheet and its original image.</summary>
public sealed record SubmissionSheetAnchor(string BlobPath, string OriginalBlobPath);
