namespace AlmeBex.Core.Audio.Pitch;

/// <summary>
/// Syllable segmentation for tone diagnostics.
/// Cross-platform — pure math; no platform dependency.
/// </summary>
public static class SyllableSegmenter
{
    /// <summary>
    /// Closes the gaps between voiced spans, so each span reaches up to the start of the next.
    /// </summary>
    private static void MergeAdjacentSpans(List<(int Start, int End)> runs)
    {
        if (runs.Count < 2)
            return;
        for (int i = 0; i < runs.Count - 1; i++)
        {
            var a = runs[i];
            var b = runs[i + 1];
            // Only real gaps are closed. Spans that touch or overlap stay as they are, and the
            // last span never grows. For example, (0,4),(10,12) becomes (0,9),(10,12).
            if (b.Start > a.End + 1)
                runs[i] = (a.Start, b.Start - 1);
        }
    }
}
