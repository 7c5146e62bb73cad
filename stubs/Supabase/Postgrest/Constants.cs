// Stands in for Supabase.Postgrest.Constants (postgrest-csharp): filter operators and orderings.
namespace Supabase.Postgrest;

public static class Constants
{
    public enum Operator { Equals, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Is, In, ILike }

    public enum Ordering { Ascending, Descending }

    public enum NullPosition { First, Last }
}
