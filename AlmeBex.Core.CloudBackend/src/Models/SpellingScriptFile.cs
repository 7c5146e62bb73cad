namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One ink file of a submission's script.</summary>
public sealed record SpellingScriptFile(string InkId);

public static class InkSourceKind
{
    /// <summary>Prefix of the ink source of ink written on a spelling sheet.</summary>
    public const string SheetPrefix = "sheet:";
}
