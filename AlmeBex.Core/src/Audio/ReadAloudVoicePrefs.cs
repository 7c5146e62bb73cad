namespace AlmeBex.Core.Audio;

/// <summary>
/// Read Aloud's voice choice held as one value. Cross-platform — plain serializable model, no
/// platform dependencies.
/// </summary>
public sealed record ReadAloudVoicePrefs
{
    /// <summary>
    /// Language keys ignore case, so "zh-CN" and "zh-cn" share one remembered voice.
    /// </summary>
    private readonly Dictionary<string, string> _voices = new(StringComparer.OrdinalIgnoreCase);
    private int _speedIndex;
    private bool _loop;
    private string _legacyVoiceId;

    /// <summary>Read Aloud's speed selector index.</summary>
    public int SpeedIndex
    {
        get => _speedIndex;
        // Any int is stored as given, including negative values.
        set => _speedIndex = value;
    }

    /// <summary>Whether Read Aloud loops until stopped.</summary>
    public bool Loop
    {
        get => _loop;
        set => _loop = value;
    }

    /// <summary>The last voice Read Aloud picked, kept from earlier builds.</summary>
    public string LegacyVoiceId
    {
        // Has no initializer, so it reads null until assigned.
        get => _legacyVoiceId;
        set => _legacyVoiceId = value;
    }

    /// <summary>The remembered voice per language. Read-only view over the underlying map.</summary>
    public IReadOnlyDictionary<string, string> VoicesByLanguage => _voices;

    /// <summary>The remembered voice per language, as stored; setting it copies the map.</summary>
    public IReadOnlyDictionary<string, string> Voices
    {
        get => _voices;
        init => _voices = new(value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether the legacy voice was carried over for this bucket.</summary>
    public bool Migrated { get; init; }

}
