using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.Logging;

public static class App
{
    /// <summary>The short group a logger writes under: its category's type name, e.g. "ShellPage".</summary>
    public static string GroupTag(ILogger logger) =>
        logger.GetType().GenericTypeArguments.FirstOrDefault()?.Name ?? logger.GetType().Name;
}
