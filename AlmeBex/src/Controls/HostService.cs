using AlmeBex.Core.Services;

namespace AlmeBex.UI;

/// <summary>What controls reach of the running app: its interface texts.</summary>
public sealed class HostService
{
    public static HostService? Host { get; } = new();

    public Localisation Localisation { get; } = new();
}

public sealed class Localisation
{
    /// <summary>The text for <paramref name="key"/> with its {name} placeholders filled in.</summary>
    public string T(string key, params (string Name, string Value)[] values)
    {
        var text = UserSettings.T(key);
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", value);
        return text;
    }
}
