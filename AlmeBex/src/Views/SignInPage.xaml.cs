using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>
/// Sign-in page. Hosts the email + password form, the verification-code, password-reset and
/// sign-up steps, and the Google / Microsoft SSO buttons. Layout is responsive through
/// <see cref="VisualStateManager"/> states: wide screens show the form and the SSO picker side by
/// side, narrow screens show one column with the SSO buttons under the form.
/// </summary>
public sealed partial class SignInPage : Page
{
    private const double WideMinWidth = 700;
    /// <summary>
    /// Empty means no layout state has been recorded yet. OnNavigatedFrom resets the field to this
    /// value.
    /// </summary>
    private string _currentWidthState = string.Empty;

    public SignInPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<SignInViewModel>();
        // Loaded applies the first state from ActualWidth, and SizeChanged then follows every
        // resize.
        Loaded += (_, _) => ApplyWidthState(ActualWidth);
        SizeChanged += (_, e) => ApplyWidthState(e.NewSize.Width);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Force a fresh layout-state evaluation the next time the page is sized.
        _currentWidthState = string.Empty;
    }

    private void ApplyWidthState(double width) => _currentWidthState =
        LayoutStateResolver.Apply(width, _currentWidthState, LayoutStateConstants.WideState, LayoutStateConstants.NarrowState,
            WideMinWidth, state => VisualStateManager.GoToState(this, state, false));

    /// <summary>
    /// Both password boxes share this handler, so the sender decides which box's text becomes
    /// Password.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e) { if (DataContext is SignInViewModel vm && sender is PasswordBox box) vm.Password = box.Password; }

    private void OnSignUpConfirmChanged(object sender, RoutedEventArgs e) { if (DataContext is SignInViewModel vm && sender is PasswordBox box) vm.ConfirmPassword = box.Password; }

    /// <summary>
    /// In the Confirm step, Backspace trims the last character of the text box and pushes the
    /// new value to the view model.
    /// </summary>
    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (DataContext is not SignInViewModel vm || !vm.ShowCodeStep) return;
        // Password boxes also route here but fail the TextBox test, so Backspace keeps its default
        // there. An empty box is also left unhandled.
        if (e.Key == Windows.System.VirtualKey.Back && sender is TextBox box && !string.IsNullOrEmpty(box.Text))
        {
            // Trims from the end whatever the caret position, so "1234" becomes "123".
            var next = box.Text.Length - 1;
            box.Text = box.Text[..next];
            vm.OtpCode = box.Text;
            // Marks the key handled so the box does not delete a second character.
            e.Handled = true;
        }
    }
}
