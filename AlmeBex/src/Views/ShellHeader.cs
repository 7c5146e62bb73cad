/*
 * Holds fixed header values for binding: a title, plus a back button's label, command and
 * visibility, all set once in the constructor and exposed read-only.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;

namespace AlmeBex.Views;

public sealed class ShellHeader
{
    private readonly string _title;
    private readonly Visibility _backVisibility;
    private readonly string _backLabel;
    private readonly ICommand _back;

    public ShellHeader(string title, bool showBack, string backLabel, ICommand back)
    {
        _title = title;
        // The flag becomes Collapsed rather than just hidden, so a header without a back button
        // gives that button no layout space.
        _backVisibility = showBack ? Visibility.Visible : Visibility.Collapsed;
        _backLabel = backLabel;
        _back = back;
    }

    public string Title => _title;

    public Visibility BackVisibility => _backVisibility;

    public string BackLabel => _backLabel;

    public ICommand Back => _back;
}
