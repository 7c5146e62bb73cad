/*
 * Describes one composition task: its language, year range, kind, titles, brief and minimum length
 * in units.
 */
namespace AlmeBex.Core.Composition;

public sealed record CompositionPrompt(
    string Key,
    string Language,
    int YearMin,
    int YearMax,
    CompositionPromptKind Kind,
    string Title,
    string Brief,
    string BriefEnglish,
    int MinUnits,
    Guid? PictureSourceId = null)
{
    /// <summary>
    /// Only the Picture kind counts here; setting PictureSourceId alone does not make this true.
    /// </summary>
    public bool HasPictures => this.Kind == CompositionPromptKind.Picture;
}
