namespace AlmeBex.Core.Oral;

/// <summary>The stages a practised word's analysis reaches, as stored with its verdict.</summary>
public static class PracticeFrameStage
{
    public const string Classified = "classified";
    public const string ToneClassified = "tone_classified";
    public const string FrameUnavailable = "frame_unavailable";

    /// <summary>The version of the stroke references the classifier compares against.</summary>
    public const int StrokeReferenceVersion = 1;

    private static readonly HashSet<string> Known = [Classified, ToneClassified, FrameUnavailable];

    /// <summary>True when this build records <paramref name="stage"/>.</summary>
    public static bool Has(string stage) => Known.Contains(stage);

    /// <summary>The heard stage with a typed failure (<c>heard:type:Foreign</c>).</summary>
    public static string Type(string kind) => $"heard:type:{kind}";

    /// <summary>The heard stage with its detail (<c>heard:pitch_measured</c>).</summary>
    public static string Heard(string detail) => $"heard:{detail}";
}

public static class WordOutcomeFrameStage
{
    /// <summary>The stage a tone comparison leaves a word at when it measured nothing.</summary>
    public static string For(ToneCompareResult compare) =>
        compare.Verdict == ToneCompareVerdict.NoAudio ? "no_audio" : PracticeFrameStage.Heard(compare.Source);
}
