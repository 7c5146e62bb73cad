namespace AlmeBex.Core.Text;

/// <summary>
/// Puts recognised text lines into reading order.
/// </summary>
public static class OcrLineOrderer
{
}
