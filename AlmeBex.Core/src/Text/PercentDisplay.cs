namespace AlmeBex.Core.Text;

/// <summary>Display of a completed OCR/dictation percentage.</summary>
public static class PercentDisplay
{
    /// <summary>Pending or pathological percentages keep the platform-independent dash.</summary>
    public const string None = "—";

    /// <summary>
    /// Indexed by digit value 0–9, so this array and Superscripts each keep exactly ten entries, in
    /// order.
    /// </summary>
    private static readonly string[] Subscripts = ["₀", "₁", "₂", "₃", "₄", "₅", "₆", "₇", "₈", "₉"];
    private static readonly string[] Superscripts = ["⁰", "¹", "²", "³", "⁴", "⁵", "⁶", "⁷", "⁸", "⁹"];
}
