using System.Globalization;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>
/// Gives the inner text box and the spin buttons of a
/// <see cref="NumberBox"/> accessible names and descriptions.
/// </summary>
internal static class NumberBoxAccessibility
{
    /// <param name="numberBox">The configured number box.</param>
    public static void Apply(NumberBox numberBox)
    {
        // A header that is missing or is not a string counts as empty, so the spoken name then
        // begins with ", ".
        var header = numberBox.Header as string ?? string.Empty;

        // The inner TextBox is the way-point that owns keyboard focus, and
        // its default name is just the bare header.
        var inner = numberBox.FindName("InputBox") as TextBox;
        // Each template part is looked up by name and skipped when it is absent or of another
        // type.
        if (inner is not null)
        {
            // The spoken name reads the header, then the hint filled with the Minimum-to-Maximum
            // range, then the previous/next hint.
            AutomationProperties.SetName(
                inner,
                header + ", " +
                string.Format(
                    CultureInfo.CurrentCulture,
                    StringTemplateCodersLegacyResourceNames.NumberBoxAreaTextHintStringTemplate,
                    StringTemplateModelsLegacyModels.PageRange(
                        numberBox.Minimum,
                        numberBox.Maximum)) + " " +
                StringTemplateCodersLegacyResourceNames.PreviousNextAreaTextHint);
        }

        var upSpin = numberBox.FindName("UpSpinButton") as Button;
        if (upSpin is not null)
        {
            AutomationProperties.SetFullDescription(
                upSpin,
                StringTemplateModelsLegacyModels.PageUpSpinDescriptionStringTemplate);
        }

        var downSpin = numberBox.FindName("DownSpinButton") as Button;
        if (downSpin is not null)
        {
            AutomationProperties.SetFullDescription(
                downSpin,
                StringTemplateModelsLegacyModels.PageDownSpinDescriptionStringTemplate);
        }
    }
}
