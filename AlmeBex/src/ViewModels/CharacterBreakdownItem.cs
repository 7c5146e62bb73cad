using System.Runtime.CompilerServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Documents;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

/// <summary>
/// One character of a Japanese passage, with its radical and compositional breakdown shaped for display.
/// </summary>
public sealed class CharacterBreakdownItem
{
    /// <summary>The maximum number of breakdown items shown for a single passage.</summary>
    public const int MaxCharacters = 120;

    private readonly string strippedRadicalLine;
    private readonly string strippedStrokesLine;
    private readonly string strippedPartsLine;
    private readonly string composedText;

    /// <summary>
    /// The constructor is private, so instances can only be created from inside this class.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private CharacterBreakdownItem(string character, string radicalLine, string strokesLine, string partsLine)
    {
        Character = character;
        RadicalLine = radicalLine;
        StrokesLine = strokesLine;
        PartsLine = partsLine;
        // Both flags test the lines as passed in, not their stripped copies; null and empty both
        // count as absent.
        HasStrokesLine = !string.IsNullOrEmpty(strokesLine);
        HasPartsLine = !string.IsNullOrEmpty(partsLine);
        strippedRadicalLine = Stroker.Strip(radicalLine);
        strippedStrokesLine = Stroker.Strip(strokesLine);
        strippedPartsLine = Stroker.Strip(partsLine);
        // This reads the three stripped fields, so it must stay after their assignments. The parts
        // are joined with the platform newline, so the separator differs between operating
        // systems.
        composedText = Stroker.Compose(strippedRadicalLine, Environment.NewLine, strippedStrokesLine, Environment.NewLine, strippedPartsLine);
    }

    /// <summary>A character with what the composition table knows of it; empty lines when it knows nothing.</summary>
    public CharacterBreakdownItem(string character, CharacterComposition? composition, IPinyinService? pinyin)
        : this(character,
            composition is null ? string.Empty
                : composition.Radical.Meaning.Length > 0 ? $"{composition.Radical.Glyph} ({composition.Radical.Meaning})" : composition.Radical.Glyph,
            composition?.TotalStrokes is { } total ? $"{total} strokes" : string.Empty,
            composition is { HasComponents: true } ? string.Join(" + ", composition.Components.Select(c => c.Glyph)) : string.Empty)
    {
    }

    /// <summary>The character itself, rendered large.</summary>
    public string Character
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>The pre-formatted radical and stroke-count line, for example 氵 (3 strokes).</summary>
    public string RadicalLine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>The stroke-order blurb line; empty when the character has no blurb.</summary>
    public string StrokesLine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>The component breakdown line; empty when kradfile has no composition for the character.</summary>
    public string PartsLine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>Whether this character has a stroke-order blurb to show.</summary>
    public bool HasStrokesLine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>Whether this character has a component breakdown to show.</summary>
    public bool HasPartsLine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }
}
