// Stands in for Supabase.Postgrest.Models.BaseModel (postgrest-csharp): the base class of table rows.
namespace Supabase.Postgrest.Models;

public abstract class BaseModel
{
}
