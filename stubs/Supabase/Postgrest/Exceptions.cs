// Stands in for Supabase.Postgrest.Exceptions.PostgrestException (postgrest-csharp).
namespace Supabase.Postgrest.Exceptions;

public class PostgrestException(string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>The SQLSTATE or PostgREST code ("23505", "42501", "PGRST202", ...).</summary>
    public string? Code { get; set; }
    public int StatusCode { get; set; }
    /// <summary>The JSON error body ({"code","message","details","hint"}), the same text as Message.</summary>
    public string? Content { get; set; }
    public HttpResponseMessage? Response { get; set; }
}
