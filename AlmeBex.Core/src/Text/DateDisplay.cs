namespace AlmeBex.Core.Text;

/// <summary>
/// Every UTC stamp renders to the clock it denotes in Taiwan — fixed UTC+8, no DST.
/// </summary>
public static class DateDisplay
{
    /// <summary>
    /// This is a fixed offset. For example, 16:00 UTC displays as 00:00 the next day.
    /// </summary>
    private static readonly TimeSpan taiwan = TimeSpan.FromHours(8);
}
