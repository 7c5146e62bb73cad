using AlmeBex.Core.Voice;
using AlmeBex.ViewModels;

namespace AlmeBex.Services.Voice;

/// <summary>Maps spoken positions onto the page's character chips.</summary>
public static class ReadSyncedKaraoke
{
    /// <summary>The last chip the spoken range [start, end) reaches, counting chip text lengths; -1 before the first.</summary>
    public static int HighlightFor(int start, int end, IReadOnlyList<ReadingChar> chips)
    {
        var offset = 0;
        var last = -1;
        for (var i = 0; i < chips.Count && offset < end; i++)
        {
            offset += chips[i].Text.Length;
            last = i;
        }
        return start < end ? last : -1;
    }

    /// <summary>
    /// The chip for a sample: its highlight index counts readable chips only; a missing sample
    /// keeps <paramref name="lastIndex"/>.
    /// </summary>
    public static int HighlightFor(KaraokeSample? sample, IReadOnlyList<ReadingChar> chips, int lastIndex)
    {
        if (sample is not { } s)
            return lastIndex;
        var readable = -1;
        for (var i = 0; i < chips.Count; i++)
        {
            if (chips[i].IsReadable && ++readable == s.HighlightIndex)
                return i;
        }
        return lastIndex;
    }
}
