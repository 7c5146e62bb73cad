namespace AlmeBex.Core.Composition;

/// <summary>Child-facing labels for the criterion and finding names the checker uses.</summary>
public static class LearningCriterionCatalog
{
    /// <summary>"wrong_character" or "WrongCharacter" gives "Wrong character".</summary>
    public static string LabelForName(string name)
    {
        var words = new System.Text.StringBuilder();
        foreach (var c in name.Trim())
        {
            if (c is '_' or '-') { words.Append(' '); continue; }
            if (char.IsUpper(c) && words.Length > 0 && words[^1] != ' ') words.Append(' ');
            words.Append(words.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
        }
        return words.ToString();
    }
}
