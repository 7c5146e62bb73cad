namespace AlmeBex.Core.Text;

/// <summary>Tidies the lines of a character breakdown for copying as plain text.</summary>
public static class Stroker
{
    /// <summary>The line without surrounding blanks or invisible marks; empty for null.</summary>
    public static string Strip(string? line) =>
        string.IsNullOrEmpty(line) ? "" : new string(line.Where(c => c is not ('\uFEFF' or '\u200B')).ToArray()).Trim();

    /// <summary>Joins lines given as line, separator, line, ...; an empty line and the separator before it are left out.</summary>
    public static string Compose(params string[] parts)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < parts.Length; i += 2)
        {
            if (string.IsNullOrEmpty(parts[i]))
                continue;
            if (sb.Length > 0 && i > 0)
                sb.Append(parts[i - 1]);
            sb.Append(parts[i]);
        }
        return sb.ToString();
    }
}
