namespace AlmeBex.Core.Comprehension;

/// <summary>Marks a learner's answer against the live key.</summary>
public static class ComprehensionAnswerMarker
{
    /// <summary>A choice is right when it is the right option; a written answer when it matches one of
    /// <paramref name="validAnswers"/> or <paramref name="suggestedAnswer"/>, ignoring case and surrounding blanks.</summary>
    public static bool Mark(ComprehensionItem item, IReadOnlyList<string> validAnswers, string? suggestedAnswer)
    {
        if (item.Kind == ComprehensionKind.MultipleChoice)
            return item.IsCorrect;
        var answer = item.Answer?.Trim();
        if (string.IsNullOrEmpty(answer))
            return false;
        return validAnswers.Append(suggestedAnswer ?? "")
            .Any(v => string.Equals(v.Trim(), answer, StringComparison.OrdinalIgnoreCase) && v.Trim().Length > 0);
    }
}
