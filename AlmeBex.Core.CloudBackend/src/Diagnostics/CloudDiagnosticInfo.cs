namespace AlmeBex.Core.CloudBackend.Diagnostics;

/// <summary>The part of the cloud work a diagnostic is about.</summary>
public enum CloudDiagnosticComponent
{
    /// <summary>AI cleaning of a page's extracted text.</summary>
    TextCleaning,
}

/// <summary>What went wrong.</summary>
public enum CloudDiagnosticCategory
{
    /// <summary>The call failed, or its answer could not be used.</summary>
    InvalidResponse,
}

/// <summary>A note of a cloud step that did not give a usable result, kept on the item it was for.</summary>
public sealed record CloudDiagnosticInfo(CloudDiagnosticComponent Component, CloudDiagnosticCategory Category);
