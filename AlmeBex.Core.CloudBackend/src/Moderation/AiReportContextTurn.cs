namespace AlmeBex.Core.CloudBackend.Moderation
{
    /// <summary>
    /// One turn of conversation context shipped with the report.
    /// </summary>
    public readonly record struct AiReportContextTurn(bool IsAssistant, string Text);
}
