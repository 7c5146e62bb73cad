namespace AlmeBex.Core.Oral;

/// <summary>The device's own speech recognition, where it can be asked about a language.</summary>
public interface IOnDeviceLanguageSupport
{
    bool IsSupported { get; }
}

/// <summary>Used where the device offers no on-device language check.</summary>
public sealed class NoOnDeviceLanguageSupport : IOnDeviceLanguageSupport
{
    public static NoOnDeviceLanguageSupport Instance { get; } = new();

    public bool IsSupported => false;
}
