using System.ComponentModel;
using AlmeBex.Core.Navigation;

namespace AlmeBex.Services;

/// <summary>Read Aloud's voice per reading language, speed and loop, per account.</summary>
public interface IReadAloudSettings
{
    /// <summary>Read Aloud's speed selector index; 0 is the natural rate.</summary>
    int SpeedIndex { get; }

    /// <summary>The speed as a rate multiplier (1.0 = natural), from <see cref="SpeedIndex"/>.</summary>
    double SpeedRate { get; }

    bool Loop { get; }

    /// <summary>Remembers <paramref name="voiceId"/> for <paramref name="language"/>; null forgets it.</summary>
    void SetVoice(string language, string? voiceId);

    void SetSpeed(int speedIndex, bool loop);

    /// <summary>Marks the account's voice choice as carried over from older builds (once).</summary>
    void MigrateLegacyVoice(IReadOnlyList<TtsVoice> deviceVoices);

    /// <summary>Whether word translations show on the spelling roll cards.</summary>
    bool ShowTranslation => true;

    /// <summary>Read-along highlight, Echo reading and karaoke preferences; fixed defaults where none are kept.</summary>
    string KaraokeMode => "characters";
    string EchoUnit => "sentence";
    double EchoGapSeconds => 1.0;
    double EchoMaxGapSeconds => 5.0;
    uint WordColorArgb => 0xFFFFD54F;
    double WordHighlightWidth => 2.0;
    event EventHandler? SpeedChanged { add { } remove { } }
    event EventHandler? EchoChanged { add { } remove { } }
    void MarkResumed() { }
    bool LimitReached => false;
    void RecordListen(double seconds) { }
    void SweepArchive() { }
    void ReleaseSpeechRecognition() { }
}

/// <summary>The reading page's background scheme (device-wide), text level and size step (per account).</summary>
public interface IReadingAppearanceSettings
{
    /// <summary>Raised when the scheme changes.</summary>
    event EventHandler? Changed;

    string SchemeId { get; }
    string LevelId { get; }
    int SizeStep { get; }

    void SetScheme(string schemeId);
    void SetLevel(string levelId);
    void SetSizeStep(int step);
}

/// <summary>How the reading report lays out the marks.</summary>
public interface IReadingReportSettings
{
    ReadingReportLayout Layout { get; }

    void SetLayout(ReadingReportLayout layout);
}

/// <summary>A reading report layout: where the marks sit relative to the text.</summary>
public sealed record ReadingReportLayout(ReadingReportLayout.HighlightMode Highlight)
{
    public enum HighlightMode
    {
        /// <summary>The original text, with the marks listed apart from it.</summary>
        Separate,
        /// <summary>The marks drawn inside the text.</summary>
        Inline,
    }

    public static ReadingReportLayout Original { get; } = new(HighlightMode.Separate);
    public static ReadingReportLayout Inline { get; } = new(HighlightMode.Inline);
    public static ReadingReportLayout Default => Original;
}

/// <summary>When pinyin is shown over characters.</summary>
public enum PinyinVisibility
{
    Always,
    /// <summary>Pinyin fades out over words the reader has mastered.</summary>
    FadeMastered,
    Hidden,
}

public interface IPinyinVisibilitySettings
{
    PinyinVisibility Mode { get; }

    void SetMode(PinyinVisibility mode);
}

/// <summary>The library's last filter selection, per account.</summary>
public interface ILibraryFilterSettings
{
    LibrarySelection Saved { get; }

    void Save(LibrarySelection selection);
}

/// <summary>The marketing-consent prompt's snooze, per account.</summary>
public interface IMarketingPromptSettings
{
    bool IsSnoozed { get; }

    void Snooze();
}

/// <summary>Defaults for text appended in the book editor, per account.</summary>
public interface IEditorTextSettings
{
    double FontSize { get; }
    double? ImageHeight { get; }

    void SetFontSize(double size);
    void SetImageHeight(double? height);
}

/// <summary>Whether a second launch opens a new window or activates the running one (applies at next launch).</summary>
public interface IInstanceModeSettings
{
    bool SingleInstanceEnabled { get; }

    void SetSingleInstance(bool enabled);
}

/// <summary>Whether long takes are transcribed in the cloud.</summary>
public interface ITranscriptionSettings
{
    bool CloudLongTakesEnabled { get; }

    void SetCloudLongTakes(bool enabled);
}

/// <summary>Ask Jas's reply voice (rate, cloud voice) and the last conversation, per account.</summary>
public interface IAskJasSettings : INotifyPropertyChanged
{
    /// <summary>Speech rate multiplier for spoken replies; 1.0 is natural.</summary>
    double Rate { get; }
    bool UseCloudVoice { get; }
    string? LastConversationId { get; }
    string? LastConversationMode { get; }

    /// <summary>Speak Jas's replies aloud once they arrive (off until chosen).</summary>
    bool SpeakReplies { get; }

    void SetRate(double rate);
    void SetSpeakReplies(bool speakReplies);
    void SetUseCloudVoice(bool useCloudVoice);
    void SetLastConversation(string? conversationId, string? mode);
}

/// <summary>The book the editor last had open, per account.</summary>
public interface IEditorLastBookSettings
{
    Guid? LastBookId { get; }

    void SetLastBookId(Guid? bookId);
}
