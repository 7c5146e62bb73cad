namespace AlmeBex.ViewModels;

/// <summary>Lays a tutor's reply out for reading: one sentence a line, each marked.</summary>
public static class VisualizedSentence
{
    public static string Render(IReadOnlyList<string> sentences) => string.Join("\n", sentences.Select(s => "• " + s));
}
