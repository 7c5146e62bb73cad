/*
 * Holds the string keys of the description prompts, and All lists them in a fixed order.
 */
namespace AlmeBex.Core.Composition;

public static class DescriptionPrompts
{
    public const string Action = "action";
    public const string Thought = "thought";
    public const string Expression = "expression";
    public const string Dialogue = "dialogue";
    /// <summary>
    /// The stored key is "senses", which differs from the constant's name.
    /// </summary>
    public const string FiveSenses = "senses";

    /// <summary>
    /// Five keys, in declaration order.
    /// </summary>
    private static readonly IReadOnlyList<string> all = [Action, Thought, Expression, Dialogue, FiveSenses];

    public static IReadOnlyList<string> All => all;
}
