/*
 * Provides one static Apply method taking a TextBox; its body is empty, so calling it leaves the
 * box unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text.Core;

namespace AlmeBex.Controls;

/// <summary>
/// Accessibility adjustments for text boxes.
/// </summary>
internal static class TextBoxFieldAccessibility
{
    public static void Apply(TextBox box)
    {
    }
}
