using System.Globalization;

namespace AlmeBex.Controls;

/// <summary>Spoken text for <see cref="NumberBoxAccessibility"/>.</summary>
internal static class StringTemplateCodersLegacyResourceNames
{
    /// <summary>{0} is the range from <see cref="StringTemplateModelsLegacyModels.PageRange"/>.</summary>
    internal const string NumberBoxAreaTextHintStringTemplate = "enter a number from {0}";

    internal const string PreviousNextAreaTextHint = "Use the up and down arrow keys to change it.";
}

internal static class StringTemplateModelsLegacyModels
{
    internal const string PageUpSpinDescriptionStringTemplate = "Increases the number by one step";

    internal const string PageDownSpinDescriptionStringTemplate = "Decreases the number by one step";

    /// <summary>For example 1 and 20 give "1 to 20".</summary>
    internal static string PageRange(double minimum, double maximum) =>
        string.Format(CultureInfo.CurrentCulture, "{0} to {1}", minimum, maximum);
}
