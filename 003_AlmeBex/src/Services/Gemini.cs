namespace Geminis;

/// <summary>
/// Client for Google's Gemini text model. No Gemini key or endpoint is set up for this app, so
/// every request is refused; the callers report the failure.
/// </summary>
public sealed class Gemini
{
    /// <summary>A request's prompt.</summary>
    public sealed record HttpContent(string Text);

    public Task<string> GenerateContentAsync(HttpContent content) =>
        Task.FromException<string>(new InvalidOperationException("No Gemini model is set up for this app."));
}
