using Microsoft.UI.Xaml.Data;

namespace AlmeBex.Converters;

public sealed partial class WorksheetBubbleBrushConverter : IValueConverter
{
}

public sealed partial class WorksheetBubbleAlignmentConverter : IValueConverter
{
}
