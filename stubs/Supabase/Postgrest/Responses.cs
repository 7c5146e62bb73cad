// Stands in for Supabase.Postgrest.Responses (postgrest-csharp): the results of a query or RPC.
using System.Net;
using Supabase.Postgrest.Models;

namespace Supabase.Postgrest.Responses;

public class ErrorResponse
{
    public string? Message { get; set; }
    public string? ErrorToken { get; set; }
}

public class BaseResponse
{
    /// <summary>The JSON body, as PostgREST would send it.</summary>
    public string? Content { get; set; }
    public HttpResponseMessage? ResponseMessage { get; set; }
    public ErrorResponse? ErrorResponse { get; set; }

    internal static HttpResponseMessage Status(HttpStatusCode code) => new(code);
}

public class ModeledResponse<T> : BaseResponse where T : BaseModel
{
    public List<T> Models { get; } = [];
    public T? Model => Models.FirstOrDefault();
}
