namespace AlmeBex.Core.CloudBackend.Moderation;

/// <summary>Where in the app the reported AI content appeared.</summary>
public enum AiReportSurface
{
    Assistant,
    Tutor,
}

/// <summary>Why the user reports a piece of AI content.</summary>
public enum AiReportReason
{
    Unknown,
    Inaccurate,
    HarmfulOrUnsafe,
    Other,
}

/// <summary>Wire names the ai_content_reports function takes.</summary>
public static class AiReportWire
{
    public static string ToWire(this AiReportSurface surface) => surface switch
    {
        AiReportSurface.Tutor => "tutor",
        _ => "assistant",
    };

    public static string ToWire(this AiReportReason reason) => reason switch
    {
        AiReportReason.Inaccurate => "inaccurate",
        AiReportReason.HarmfulOrUnsafe => "harmful_or_unsafe",
        AiReportReason.Other => "other",
        _ => "unknown",
    };
}

/// <summary>Sends a report about AI content to the moderation queue.</summary>
public interface IAiContentReportService
{
    bool IsConfigured { get; }

    Task<string> SubmitAsync(AiReportSurface surface, AiReportReason reason, string? reportedText, string? note,
        Guid? conversationId, IReadOnlyList<AiReportContextTurn> context, string appVersion, string platform,
        string? uiLanguage, CancellationToken ct = default);
}
