namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>A photographed worksheet the tutor explains, with its pages and OCR text.</summary>
public sealed class WorksheetSession
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string? ImagePath { get; set; }
    public IReadOnlyList<string>? PageImagePaths { get; set; }
    public string? OcrText { get; set; }
    public WorksheetOcrStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One turn of a worksheet conversation.</summary>
public sealed class WorksheetMessage
{
    public Guid Id { get; set; }
    public Guid SessionId { get; set; }
    public WorksheetRole Role { get; set; }
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>One page image to upload; a supplied Stream takes precedence over LocalPath.</summary>
public sealed class WorksheetPageImage
{
    public Stream? Stream { get; set; }
    public string LocalPath { get; set; } = "";
}

public enum WorksheetRole
{
    Student,
    Tutor,
}

public enum WorksheetOcrStatus
{
    Pending,
    Processed,
    Failed,
}

/// <summary>How much the tutor gives away.</summary>
public enum WorksheetHelpStyle
{
    Advanced,
    Beginner,
}
