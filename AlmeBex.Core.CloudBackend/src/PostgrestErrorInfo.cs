namespace AlmeBex.Core.CloudBackend;

/// <summary>
/// RefusalCode and RefusalArgs decode Hint again on every read, so keep the result when reading it
/// repeatedly.
/// </summary>
public readonly record struct PostgrestErrorInfo(
    string? Code,
    string? Message,
    string? Hint,
    string? Details)
{
    /// <summary>
    /// True when Postgres refused through a <c>RAISE EXCEPTION</c>. This is a
    /// deliberate refusal aimed at the user, not an unexpected server error.
    /// Every such refusal uses SQLSTATE <c>P0001</c>.
    /// </summary>
    public bool IsRaisedException => Code == "P0001";

    /// <summary>
    /// The stable, untranslated code for the refusal when the backend sent one
    /// in the hint, or null.
    /// </summary>
    public string? RefusalCode => PostgrestError.RefusalCodeOf(Hint);

    /// <summary>
    /// Substitution values for the client-rendered <see cref="RefusalCode"/>,
    /// in order. Empty when the code carries none.
    /// </summary>
    public IReadOnlyList<string> RefusalArgs => PostgrestError.RefusalArgsOf(Hint);

    /// <summary>
    /// Deconstructs exactly the four fields in their original order
    /// (Code, Message, Hint, Details). The derived properties above are not
    /// part of deconstruction.
    /// </summary>
    public void Deconstruct(out string? Code, out string? Message, out string? Hint, out string? Details)
    {
        // The out parameters shadow the properties, so this. is required. A bare Code = Code would
        // read the unassigned out parameter.
        Code = this.Code;
        Message = this.Message;
        Hint = this.Hint;
        Details = this.Details;
    }
}
