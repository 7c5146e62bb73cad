/*
 * Maps plan field keys to a Chinese term and its pinyin, with English left empty. Only five of the
 * nine plan keys have an entry, so TermFor returns null for the other four.
 */
namespace AlmeBex.Core.Composition;

public static class CompositionPlanTerms
{
    private static readonly Dictionary<string, CompositionPlanTerm> terms = new()
    {
        [CompositionPlanShape.When] = new("从前", "cóngqián"),
        [CompositionPlanShape.Where] = new("哪里", "nǎlǐ"),
        [CompositionPlanShape.Who] = new("谁", "shéi"),
        [CompositionPlanShape.What] = new("什么事", "shénme shì"),
        [CompositionPlanShape.Opening] = new("起因", "qǐyīn")
    };

    /// <summary>
    /// Middle sits outside the key map, so neither Keys nor TermFor ever yields it.
    /// </summary>
    public static CompositionPlanTerm Middle { get; } = new("经过", "jīngguò");

    public static IReadOnlyCollection<string> Keys => terms.Keys;

    /// <summary>The term for a plan key; null for the keys without one.</summary>
    public static CompositionPlanTerm? TermFor(string key) => terms.GetValueOrDefault(key);
}
