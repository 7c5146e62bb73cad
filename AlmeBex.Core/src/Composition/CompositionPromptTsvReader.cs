namespace AlmeBex.Core.Composition;

/// <summary>
/// Reads the prompt table: one prompt per tab-separated row, in the order of
/// <see cref="CompositionPrompt"/>'s parameters. Blank rows, '#' comments and the "key" header are skipped.
/// </summary>
public static class CompositionPromptTsvReader
{
    public static IEnumerable<CompositionPrompt> Read(TextReader reader)
    {
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#' || line.StartsWith("key\t", StringComparison.Ordinal))
                continue;
            var f = line.Split('\t');
            yield return new CompositionPrompt(
                f[0], f[1], int.Parse(f[2]), int.Parse(f[3]),
                Enum.Parse<CompositionPromptKind>(f[4], ignoreCase: true),
                f[5], f[6], f[7], int.Parse(f[8]),
                f.Length > 9 && Guid.TryParse(f[9], out var picture) ? picture : null);
        }
    }
}
