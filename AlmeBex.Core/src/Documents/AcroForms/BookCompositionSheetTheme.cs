namespace AlmeBex.Core.Documents.AcroForms;

/// <summary>The inks a composition sheet is drawn in (RGB hex): its paper, text, grid and the requirement column.</summary>
public sealed record BookCompositionSheetTheme(string Paper, string Ink, string Muted, string Grid, string Requirement)
{
    /// <summary>White paper, near-black ink.</summary>
    public static BookCompositionSheetTheme Day { get; } = new("#FFFFFF", "#1A1A18", "#6B6B66", "#B8B8B2", "#C8641E");

    /// <summary>Dark paper, light ink, orange requirements.</summary>
    public static BookCompositionSheetTheme Night { get; } = new("#1E1F22", "#E8E6E3", "#A0A09A", "#4A4B50", "#F08A3C");

    /// <summary>The theme sheets are drawn in: Day unless set.</summary>
    public static BookCompositionSheetTheme Active { get; set; } = Day;

    /// <summary>The theme to draw a sheet in now.</summary>
    public static BookCompositionSheetTheme Current() => Active;
}
