/*
 * Turns oral feedback areas and bands into card text in Japanese when the language is exactly
 * "ja", and in English for any other value, null included. Band builds the band line from
 * OralBandName, and the correction notes reuse the same band names. TutorOralFeedback builds the
 * teacher's correction list, with the machine's reading always first.
 */
namespace AlmeBex.Core.Oral;

/// <summary>The words the oral feedback card shows for areas and bands.</summary>
public static class OralFeedbackText
{
    /// <summary>
    /// Only "ja" selects Japanese. In that table ShapeKnown and ShapeFairlyKnown have no Japanese
    /// name, so they fall back to the enum name. In English, names that already read well, such as
    /// Vocabulary, come from ToString().
    /// </summary>
    public static string AreaDisplay(OralFeedbackArea area, string? language) => language is "ja"
        ? area switch
        {
            OralFeedbackArea.Pronunciation => "発音",
            OralFeedbackArea.VowelLength => "長音",
            OralFeedbackArea.ConsonantEnding => "語末の子音",
            OralFeedbackArea.Vocabulary => "語彙",
            OralFeedbackArea.Structure => "文の組み立て",
            OralFeedbackArea.Coherence => "まとまり",
            OralFeedbackArea.Confidence => "自信",
            _ => area.ToString(),
        }
        : area switch
        {
            OralFeedbackArea.VowelLength => "Vowel length",
            OralFeedbackArea.ConsonantEnding => "Consonant endings",
            OralFeedbackArea.ShapeKnown => "Known patterns",
            OralFeedbackArea.ShapeFairlyKnown => "Fairly known patterns",
            _ => area.ToString(),
        };

    /// <summary>
    /// Always uses the English name, lowered, so VowelLength gives "How the vowel length came
    /// across in the talk."
    /// </summary>
    public static string AreaNoteEn(OralFeedbackArea area) => $"How the {AreaDisplay(area, "en").ToLowerInvariant()} came across in the talk.";

    public static string AreaNoteJa(OralFeedbackArea area) => $"会話での{AreaDisplay(area, "ja")}の様子。";

    /// <summary>
    /// A null band returns the label unchanged in either language. In English, NotApplicable falls
    /// through the discard arm to "Not shown".
    /// </summary>
    public static string OralBandName(OralBand? band, string label, string? language) => band is null ? label
        : language is "ja" ? OralBandNameNihongo(band, label)
        : band switch
        {
            OralBand.AboveRung => "Above the level",
            OralBand.AtRung => "At the level",
            OralBand.BelowRung => "Below the level",
            _ => "Not shown",
        };

    /// <summary>
    /// A null band, or any value outside the four arms, returns the caller's label.
    /// </summary>
    public static string OralBandNameNihongo(OralBand? band, string label) => band switch
    {
        OralBand.AboveRung => "レベル以上",
        OralBand.AtRung => "レベル相当",
        OralBand.BelowRung => "レベル未満",
        OralBand.NotApplicable => "該当なし",
        _ => label,
    };

    /// <summary>The band line of an area: the band, and who corrected it when a teacher did.</summary>
    public static string Band(OralBand? band, bool corrected, string? language, string? correctedBy)
    {
        // An em dash stands in as the line's text when no band has been set.
        var name = OralBandName(band, "—", language);
        // The corrector is credited only when the band is marked corrected and a non-blank name is
        // given; otherwise only the band name is shown.
        return corrected && !string.IsNullOrWhiteSpace(correctedBy)
            ? language is "ja" ? $"{name}（{correctedBy}が修正）" : $"{name} (corrected by {correctedBy})"
            : name;
    }

    /// <summary>What the band means, without grading the learner.</summary>
    public static string? Descriptor(OralBand? band) => band switch
    {
        OralBand.AboveRung => "Showed more than this level asks for.",
        OralBand.AtRung => "Showed what this level asks for.",
        OralBand.BelowRung => "Not yet showing what this level asks for.",
        _ => null,
    };

    /// <summary>
    /// A null band means the correction was cleared. Any non-null band skips the empty label,
    /// because English names every band.
    /// </summary>
    public static string CorrectedNoteEn(OralBand? band) => band is null ? "Correction cleared." : $"Corrected to “{OralBandName(band, "", "en")}”.";

    public static string CorrectedNoteJa(OralBand? band) => band is null ? "修正を取り消しました。" : $"「{OralBandNameNihongo(band, "")}」に修正しました。";
}

/// <summary>The bands a teacher may pick when correcting an area.</summary>
public static class TutorOralFeedback
{
    /// <summary>
    /// One entry in the teacher's picker. A null Band means the machine's own reading, and Nihongo
    /// records whether the viewer's language is "ja".
    /// </summary>
    public sealed record BandChoice(OralBand? Band, bool Nihongo, string Label);

    /// <summary>The machine's reading (null band) first, then each band when the viewer may correct.</summary>
    public static IReadOnlyList<BandChoice> Options(bool canCorrect, bool corrected, string? language)
    {
        var nihongo = language is "ja";
        // The null-band entry always comes first. Its label is English whatever the language and
        // changes once a correction exists.
        var options = new List<BandChoice> { new(null, nihongo, corrected ? "Back to the machine's reading" : "As heard") };
        // Without permission to correct, only the machine's entry is returned. Otherwise every
        // band follows in declaration order, NotApplicable included, each labelled with its enum
        // name.
        if (canCorrect)
            foreach (var band in Enum.GetValues<OralBand>())
                options.Add(new(band, nihongo, band.ToString()));
        return options;
    }
}
