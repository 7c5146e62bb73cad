using AlmeBex.Core.Comprehension;

namespace AlmeBex.ViewModels;

/// <summary>One displayed question: its prompt plus the user's answer as
/// submitted — the verbatim composed text for a written item, or an outcome
/// marker for a multiple-choice option (factory-doc §11: read-only).</summary>
public sealed class ComprehensionAnswerVm
{
    readonly string prompt;
	string outcomeGlyph;
	readonly string answerText;
	readonly string learnerTypedText = "";
	readonly bool canToggle;

	/// <summary>A card marked by the caller: <paramref name="marked"/> is its verdict against the key;
	/// the glyph shows only with <paramref name="showsOutcome"/>, and <see cref="Toggle"/> works only with <paramref name="canToggle"/>.</summary>
	public ComprehensionAnswerVm(ComprehensionItem item, bool marked, bool revealed, bool showsOutcome, bool canToggle)
		: this(item)
	{
		learnerTypedText = item.Kind == ComprehensionKind.MultipleChoice ? item.SelectedOption ?? "" : item.Answer?.Trim() ?? "";
		this.canToggle = canToggle;
		IsMarkedCorrect = marked;
		outcomeGlyph = showsOutcome || revealed ? (marked ? "✓" : "✗") : "";
	}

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

    /// <summary>What the learner typed or chose; empty when the question was left blank.</summary>
    public string LearnerTypedText => learnerTypedText;

    public bool IsMarkedCorrect { get; private set; }

    /// <summary>Sets the marker's verdict, where the card allows correcting.</summary>
    public void Toggle(bool correct)
    {
        if (canToggle)
            IsMarkedCorrect = correct;
    }

    /// <summary>False for multiple choice — its glyph alone says it all.</summary>
    public bool HasAnswerText => answerText != "";
}
