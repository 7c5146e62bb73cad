using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

public sealed partial class ReaderCommentsPanel : UserControl
{
    public ReaderCommentsPanel()
    {
        // This must run before any x:Bind or named element is used.
        InitializeComponent();
    }
}
