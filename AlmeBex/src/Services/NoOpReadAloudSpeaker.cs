/*
 * No member ever speaks. HasSpeech and CanSpeakOnline are false, Status stays Idle, both times
 * read 0, SpeakAsync completes at once, and Stop, Pause and Resume do nothing.
 */
namespace AlmeBex.Services;

/// <summary>A read-aloud speaker with no voice: nothing is ever spoken.</summary>
public sealed class NoOpReadAloudSpeaker : IReadAloudSpeaker
{
    public bool HasSpeech => false;
    public bool CanSpeakOnline => false;
    public SpeechStatus Status => SpeechStatus.Idle;
    public double PositionSeconds => 0;
    public double TotalSeconds => 0;

    public Task SpeakAsync(string text, string? resolvedVoiceId, double rate, CancellationToken ct) => Task.CompletedTask;

    public void Stop() { }
    public void Pause() { }
    public void Resume() { }
}
