using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.Oral;

/// <summary>Asks the person to install the device's speech pack for a language.</summary>
public interface ISpeechPackPrompt
{
    Task<bool> EnsureForTtsAsync(string language, CancellationToken ct);
}

/// <summary>Used where no prompt can be shown: logs the need and reports the pack as not confirmed.</summary>
public sealed class LoggingSpeechPackPrompt(ILogger logger) : ISpeechPackPrompt
{
    public Task<bool> EnsureForTtsAsync(string language, CancellationToken ct)
    {
        logger.LogInformation("Speech pack for {Language} not confirmed: no prompt available.", language);
        return Task.FromResult(false);
    }
}
