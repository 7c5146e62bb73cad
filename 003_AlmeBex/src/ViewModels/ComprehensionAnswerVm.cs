using AlmeBex.Core.Comprehension;

namespace AlmeBex.ViewModels;

/// <summary>One displayed question: its prompt plus the user's answer as
/// submitted — the verbatim composed text for a written item, or an outcome
/// marker for a multiple-choice option (factory-doc §11: read-only).</summary>
public sealed class ComprehensionAnswerVm
{
    readonly string prompt;
	readonly string outcomeGlyph;
	readonly string answerText;

	public ComprehensionAnswerVm(ComprehensionItem item)
    {
        prompt = item.Prompt;
        // Only a Correct outcome earns ✓, and every other outcome shows ✗. Any kind other than
        // multiple choice shows ✎.
        outcomeGlyph = item.Kind switch
        {
            ComprehensionKind.MultipleChoice
                => item.ChoiceOutcome == ChoiceOutcome.Correct
                    ? "✓" : "✗",
            _ => "✎",
        };
        // Multiple choice gets empty text, so HasAnswerText is false. A null or blank written
        // answer gets a placeholder, so HasAnswerText is true for every written item.
        answerText = item.Kind switch
        {
            ComprehensionKind.MultipleChoice => "",
            _ when string.IsNullOrWhiteSpace(item.Answer)
                => "(no answer written)",
            _ => item.Answer.Trim(),
        };
    }

    public string Prompt => prompt;

    /// <summary>✓ / ✗ for a multiple-choice try, ✎ for a written answer.</summary>
    public string OutcomeGlyph => outcomeGlyph;

    public string AnswerText => answerText;

    /// <summary>False for multiple choice — its glyph alone says it all.</summary>
    public bool HasAnswerText => answerText != "";
}
