using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Tiering;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>The reading level a listening quiz is pitched at (a reading grade, 1 up).</summary>
public readonly record struct ListeningRung(int Grade)
{
    /// <summary>Questions asked about one passage.</summary>
    public const int QuestionCount = 3;
}

public static class ListeningLevelService
{
    /// <summary>A first-timer's level, before any reading level is measured.</summary>
    public static ListeningRung DefaultRung { get; } = new(1);
}

/// <summary>Picks the voice a passage is heard in.</summary>
public static class ListeningVoiceSelector
{
    /// <summary>The preferred voice when it speaks the language, else the first voice for the language
    /// (region-exact before language-only); null when none does.</summary>
    public static TtsVoice? Select(IReadOnlyList<TtsVoice> voices, string? language, string? preferredId, bool cloudQuality = false)
    {
        var lang = (language ?? "").Trim();
        var matching = voices.Where(v => lang.Length == 0
            || string.Equals(v.Language, lang, StringComparison.OrdinalIgnoreCase)
            || v.Language.StartsWith(lang.Split('-')[0] + "-", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v.Language, lang.Split('-')[0], StringComparison.OrdinalIgnoreCase)).ToList();
        return matching.FirstOrDefault(v => v.Id == preferredId)
            ?? matching.FirstOrDefault(v => string.Equals(v.Language, lang, StringComparison.OrdinalIgnoreCase))
            ?? matching.FirstOrDefault();
    }
}

/// <summary>The voices the synthesiser can produce, read once per synthesiser.</summary>
public static class TtsVoicesCatalog
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ITextToSpeechService, Task<IReadOnlyList<TtsVoice>>> Loaded = new();

    public static Task<IReadOnlyList<TtsVoice>> EnsureVoicesAsync(ITextToSpeechService tts) =>
        Loaded.GetValue(tts, t => t.GetVoicesAsync());
}

/// <summary>How a passage is played: the learner's rate and the pause after it.</summary>
public sealed record ListeningPlaybackOptions(double Rate, TimeSpan PauseAfter);

public static class ListeningReplyPause
{
    /// <summary>The gap a reader leaves between words, at normal pace.</summary>
    public static TimeSpan WordGapReading() => TimeSpan.FromMilliseconds(350);
}

/// <summary>Which voice model a play may use.</summary>
public enum ListeningVoiceModel
{
    Device,
    CloudQuality,
}

/// <summary>The tier gate on the listening voice: the cloud-quality voice is for paid tiers only.</summary>
public static class ListeningDegradation
{
    public static ListeningVoiceModel VoiceModelFor(Tier tier, ListeningVoiceSource source) =>
        tier != Tier.Free && source == ListeningVoiceSource.CloudQuality
            ? ListeningVoiceModel.CloudQuality
            : ListeningVoiceModel.Device;
}

public static class ListeningEntitlement
{
    /// <summary>The tier the install runs at (Free when no tier service is registered).</summary>
    public static Task<Tier> ResolveEntitlementTierAsync(this IAuthService auth) =>
        Task.FromResult(ServiceLocator.GetService<ITierService>()?.CurrentTier ?? Tier.Free);
}

/// <summary>Speaks one passage or question.</summary>
public static class PlaybackRunner
{
    /// <summary>False when nothing was played: the passage needs the cloud voice and the tier does not allow it,
    /// or there is no voice at all.</summary>
    public static async Task<bool> RunAsync(ListeningVoiceSource source, string? voiceId, string text, string? language,
        ListeningPlaybackOptions options, IReadAloudSpeaker speaker, CancellationToken ct,
        ITextToSpeechService tts, ICloudTtsService? cloudTts, ListeningVoiceModel model)
    {
        if (source == ListeningVoiceSource.CloudQuality && (model != ListeningVoiceModel.CloudQuality || cloudTts is not { IsConfigured: true }))
            return false;
        if (!speaker.HasSpeech && !tts.IsSupported)
            return false;
        if (speaker.HasSpeech)
            await speaker.SpeakAsync(text, voiceId, options.Rate, ct);
        else
            await tts.SpeakAsync(text, voiceId ?? "", options.Rate, ct);
        await Task.Delay(options.PauseAfter, ct);
        return true;
    }
}

public static class ListeningBookTitle
{
    public static string FromBook(string? title, string fallback) => string.IsNullOrWhiteSpace(title) ? fallback : title.Trim();
}
