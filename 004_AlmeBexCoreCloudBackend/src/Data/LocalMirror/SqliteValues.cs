namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// Binds .NET values to <see cref="global::Microsoft.Data.Sqlite.SqliteParameter"/>s as
/// provider-acceptable primitives, so plain ADO.NET writes store the same forms the EF mirror reads.
/// </summary>
public static partial class SqliteValues
{
    // Fixed invariant formats for date values stored as TEXT, never culture-dependent formatting.
    private const string DateTimeOffsetFormat = "yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'fffffffzzz";
    /// <summary>
    /// Quoted separators are taken literally, so no culture date or time separator can replace
    /// them.
    /// </summary>
    private const string DateOnlyFormat = "yyyy'-'MM'-'dd";

    /// <summary>
    /// Adds a parameter named <paramref name="name"/> to <paramref name="cmd"/>, with the value
    /// normalized into a provider-acceptable primitive first.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Bind(global::Microsoft.Data.Sqlite.SqliteCommand cmd, string name, object? value)
    {
        // Add always appends, so binding one name twice on the same command leaves two parameters.
        cmd.Parameters.Add(NormalizeParameter(name, value));
    }
}
