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
    public static void Bind(this global::Microsoft.Data.Sqlite.SqliteParameterCollection parameters, string name, object? value)
    {
        // Add always appends, so binding one name twice on the same command leaves two parameters.
        parameters.Add(NormalizeParameter(name, value));
    }

    /// <summary>
    /// Stores each value in the form EF Core's SQLite provider writes and reads: Guids as upper-case
    /// text, enums by name (the mirror context converts every enum to its name), string arrays as
    /// JSON text, null as DBNull.
    /// </summary>
    private static global::Microsoft.Data.Sqlite.SqliteParameter NormalizeParameter(string name, object? value) => new(name, value switch
    {
        null => DBNull.Value,
        Guid g => g.ToString().ToUpperInvariant(),
        DateTimeOffset d => d.ToString(DateTimeOffsetFormat, System.Globalization.CultureInfo.InvariantCulture),
        DateOnly d => d.ToString(DateOnlyFormat, System.Globalization.CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        string[] a => System.Text.Json.JsonSerializer.Serialize(a, MirrorJsonContext.Default.StringArray),
        _ => value,
    });
}
