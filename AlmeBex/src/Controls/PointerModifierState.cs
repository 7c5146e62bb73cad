using Microsoft.UI.Input;
using Windows.System;
using Windows.UI.Core;

namespace AlmeBex.Controls;

/// <summary>The keyboard modifiers held while a pointer acts.</summary>
public static class PointerModifierState
{
    public static bool ShiftHeld() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
}

/// <summary>Keeps a picker from narrowing once it has been laid out wider, so the controls beside it stay put.</summary>
public static class PickerWidthStabiliser
{
    public static void Apply(Microsoft.UI.Xaml.Controls.ComboBox? picker, double width)
    {
        if (picker is not null && width > picker.MinWidth) picker.MinWidth = width;
    }
}
