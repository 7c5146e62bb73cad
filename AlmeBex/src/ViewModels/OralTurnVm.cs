/*
 * Holds one oral-session turn for display: its text, English, gloss and audio notes, an English
 * toggle and a playback controller. The annotated fields become notifying properties through the
 * toolkit's source generator, which needs the class to be partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

public partial class OralTurnVm : ObservableObject, IAsyncDisposable
{
    public bool IsJas { get; private init; }
    public int TurnIndex { get; private init; }
    public bool IsHistory { get; private init; }
    public string Speaker { get; }
    public string Text { get; private init; }
    public string English { get; private init; }
    public string Gloss { get; private init; }
    public bool ShowGloss { get; private init; }
    public string GlossLine { get; }
    public string AudioNote { get; private init; }
    public string PlayLabel { get; }
    public string HelpNote { get; private init; }

    public int Replays { set => ownReplay = value; }
    public bool SlowerUsed { set => ownSlower = value; }
    public bool EnglishUsed { set => ownEnglish = value; }

    [ObservableProperty] bool showEnglish;
    [ObservableProperty] RecordingPlaybackController playback;

    int ownReplay;
    bool ownSlower, ownEnglish;

    /// <summary>
    /// Picks between the two strings on each read, so nothing is cached.
    /// </summary>
    public string DisplayText => ShowEnglish ? English : Text;

    /// <summary>
    /// A null controller yields an already completed task, so disposing a turn without playback
    /// does nothing.
    /// </summary>
    public ValueTask DisposeAsync() => Playback?.DisposeAsync() ?? ValueTask.CompletedTask;
}
