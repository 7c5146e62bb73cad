namespace AlmeBex.Core.CloudBackend;

/// <summary>
/// A failed cloud request, carrying the backend's code and, for deliberate
/// refusals, the untranslated refusal code with its substitution values.
/// </summary>
public sealed class CloudRequestException : Exception
{
    private readonly bool _isUserFacing;
    private readonly string _code;
    private readonly string _refusalCode;
    /// <summary>
    /// Substitution values in order, to be filled into the translated RefusalCode.
    /// </summary>
    private readonly IReadOnlyList<string> _refusalArgs;

    public bool IsUserFacing => _isUserFacing;

    public string Code => _code;

    public string RefusalCode => _refusalCode;

    public IReadOnlyList<string> RefusalArgs => _refusalArgs;
}
