/*
 * Exposes an OpenSans asset URI constant and a Pin method whose body is empty.
 */
using Uno.UI.Xaml.Controls;

namespace AlmeBex.Services;

internal static class DefaultTextFont
{
    internal const string UnoHeadsValue =
        "ms-appx:///Uno.Fonts.OpenSans/Fonts/OpenSans.ttf";

    internal static void Pin()
    {
    }
}
