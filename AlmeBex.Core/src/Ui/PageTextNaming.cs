namespace AlmeBex.Core.Ui;

/// <summary>
/// Accessible-naming rules for the reading surface.<br/>
/// <br/>
/// Control types are carried as plain strings, in the spelling UI Automation uses
/// (<c>"UIA_ButtonControlTypeId"</c>), so this file takes no dependency on a platform
/// presentation assembly.
/// </summary>
public static class PageTextNaming
{
    /// <summary>
    /// Control types that carry their own name.
    /// </summary>
    public static IReadOnlyCollection<string> NameSupplyingControlTypes { get; } = new[]
    {
        "UIA_HyperlinkControlTypeId",
        "UIA_ImageControlTypeId",
        "UIA_ButtonControlTypeId",
        "UIA_CheckBoxControlTypeId",
        "UIA_ComboBoxControlTypeId",
        "UIA_ListItemControlTypeId",
    };

    /// <summary>
    /// Control types drawn inside the reading surface.
    /// </summary>
    public static IReadOnlyCollection<string> InsideHiddenControlTypes { get; } = new[]
    {
        "UIA_CustomControlTypeId",
        "UIA_GroupControlTypeId",
        "UIA_ImageControlTypeId",
        "UIA_ProgressBarControlTypeId",
    };

    /// <summary>
    /// Control types whose name comes from a label of their own.
    /// </summary>
    public static IReadOnlyCollection<string> LabelledControlTypes { get; } = new[]
    {
        "UIA_ListItemControlTypeId",
        "UIA_CheckBoxControlTypeId",
    };
}
