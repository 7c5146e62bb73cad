using AlmeBex.Core.CloudBackend.Assistant;
using Microsoft.Extensions.DependencyInjection;

namespace Geminis;

/// <summary>
/// Stand-in for Google's Gemini text model, which this app can't reach: a request goes to the
/// assistant edge function (here the local edge-function server's text stand-in), and its reply is
/// the answer.
/// </summary>
public sealed class Gemini
{
    /// <summary>A request's prompt.</summary>
    public sealed record HttpContent(string Text);

    public async Task<string> GenerateContentAsync(HttpContent content) =>
        (await AlmeBex.App.Services.GetRequiredService<IHostedAssistantService>().SendAsync("", content.Text)).Reply;
}
