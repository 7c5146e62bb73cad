namespace AlmeBex.Core.Data;

/// <summary>A write the database refused for a constraint; <see cref="Code"/> is the SQLSTATE.</summary>
public sealed class ConstraintViolationException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}
