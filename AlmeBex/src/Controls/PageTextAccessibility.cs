/*
 * Attached properties that adjust what screen readers get from a page, plus PresenterForeground,
 * which makes a text block take on the foreground of its nearest hosting ContentPresenter.
 * NameText copies a text block's text into its accessible name and keeps it updated. ScreenRoot
 * marks an element as the page's Main landmark. Follow hooks the text block's Loaded and Unloaded
 * events: loading looks up the presenter and registers a foreground callback, and unloading
 * removes it. The presenter and the callback token are stored in private attached properties on
 * the text block so Detach can find them later.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Controls;

/// <summary>
/// Attached properties that describe how page text is presented to
/// screen readers.
/// </summary>
public static partial class PageTextAccessibility
{
    /// <summary>
    /// Only a TextBlock set to true reacts; the callback ignores every other element.
    /// </summary>
    public static readonly DependencyProperty NameTextProperty =
        DependencyProperty.RegisterAttached(
            "NameText",
            typeof(bool),
            typeof(PageTextAccessibility),
            new PropertyMetadata(false, OnNameTextChanged));

    public static readonly DependencyProperty ScreenRootProperty =
        DependencyProperty.RegisterAttached(
            "ScreenRoot",
            typeof(bool),
            typeof(PageTextAccessibility),
            new PropertyMetadata(false, OnScreenRootChanged));

    /// <summary>
    /// This property, NameIsOnContainer and ReadAsOne have no change callback here; setting them
    /// only stores the value.
    /// </summary>
    public static readonly DependencyProperty TextIsInNameProperty =
        DependencyProperty.RegisterAttached(
            "TextIsInName",
            typeof(bool),
            typeof(PageTextAccessibility),
            new PropertyMetadata(false));

    public static readonly DependencyProperty NameIsOnContainerProperty =
        DependencyProperty.RegisterAttached(
            "NameIsOnContainer",
            typeof(bool),
            typeof(PageTextAccessibility),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ReadAsOneProperty =
        DependencyProperty.RegisterAttached(
            "ReadAsOne",
            typeof(bool),
            typeof(PageTextAccessibility),
            new PropertyMetadata(false));

    public static void SetNameText(DependencyObject obj, bool value)
    {
        obj.SetValue(NameTextProperty, value);
    }

    public static void SetScreenRoot(DependencyObject obj, bool value)
    {
        obj.SetValue(ScreenRootProperty, value);
    }

    public static void SetNameIsOnContainer(DependencyObject obj, bool value)
    {
        obj.SetValue(NameIsOnContainerProperty, value);
    }

    public static void SetTextIsInName(DependencyObject obj, bool value)
    {
        obj.SetValue(TextIsInNameProperty, value);
    }

    public static void SetReadAsOne(DependencyObject obj, bool value)
    {
        obj.SetValue(ReadAsOneProperty, value);
    }

    /// <summary>
    /// A text block marked NameText carries its text as its accessible name, kept in step with
    /// later text changes.
    /// </summary>
    private static void OnNameTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting the value back to false returns here, so the last name stays on the text block.
        if (d is not TextBlock text || e.NewValue is not true)
            return;

        AutomationProperties.SetName(text, text.Text);
        // Later Text changes update the name only while NameText is still true, so turning the
        // flag off stops the updates without unregistering the callback.
        text.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
        {
            if (text.GetValue(NameTextProperty) is true)
                AutomationProperties.SetName(text, text.Text);
        });
    }

    /// <summary>
    /// The screen root is the page's main landmark, where a screen reader starts reading.
    /// </summary>
    private static void OnScreenRootChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // true makes the element the Main landmark, and false sets None, so clearing the flag
        // removes the landmark.
        if (d is UIElement element)
            AutomationProperties.SetLandmarkType(element,
                e.NewValue is true ? AutomationLandmarkType.Main : AutomationLandmarkType.None);
    }
}

internal static class PickerFieldAccessibility
{
}

/// <summary>
/// Lets a <see cref="TextBlock"/> take on the foreground of the
/// <see cref="ContentPresenter"/> that hosts it.
/// </summary>
public static class PresenterForeground
{
    public static readonly DependencyProperty FollowProperty =
        DependencyProperty.RegisterAttached(
            "Follow",
            typeof(bool),
            typeof(PresenterForeground),
            new PropertyMetadata(false, OnFollowChanged));

    /// <summary>
    /// The presenter whose foreground is copied into the text while following it.
    /// </summary>
    private static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "PresenterForegroundSource",
            typeof(ContentPresenter),
            typeof(PresenterForeground),
            new PropertyMetadata(null));

    /// <summary>The registration token of the presenter's foreground callback.</summary>
    private static readonly DependencyProperty TokenProperty =
        DependencyProperty.RegisterAttached(
            "PresenterForegroundToken",
            typeof(object),
            typeof(PresenterForeground),
            new PropertyMetadata(null));

    /// <summary>Turns foreground following on or off for a text block.</summary>
    /// <param name="obj">The text block.</param>
    /// <param name="value">Whether the text follows its presenter's foreground.</param>
    public static void SetFollow(DependencyObject obj, bool value)
    {
        obj.SetValue(FollowProperty, value);
    }

    static void OnFollowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text)
            return;

        // Both handlers are removed first so that setting Follow to true again does not subscribe
        // them twice.
        text.Loaded -= OnLoaded;
        text.Unloaded -= OnUnloaded;

        if (e.NewValue is true)
        {
            text.Loaded += OnLoaded;
            text.Unloaded += OnUnloaded;
            // If the text block is already in the tree, Loaded will not fire for this placement,
            // so it attaches at once.
            if (text.IsLoaded)
                Attach(text);
        }
        else
        {
            // The event handlers were already removed above, so only the presenter callback is
            // left to release.
            Detach(text);
        }
    }

    static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock text)
            return;

        Attach(text);
    }

    static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock text)
            return;

        Detach(text);
    }

    static void Attach(TextBlock text)
    {
        // Any earlier registration is dropped first, so attaching again never leaves two callbacks
        // on the old and new presenters.
        Detach(text);

        DependencyObject current = text;
        ContentPresenter presenter = null;
        // This walks up from the parent, and the nearest ContentPresenter wins. If it reaches the
        // root without finding one, nothing is attached.
        while ((current = VisualTreeHelper.GetParent(current)) is not null)
        {
            if (current is ContentPresenter found)
            {
                presenter = found;
                break;
            }
        }

        if (presenter is null)
            return;

        // Each later Foreground change on the presenter is copied over, and the token is kept so
        // Detach can unregister exactly this callback.
        var token = presenter.RegisterPropertyChangedCallback(
            ContentPresenter.ForegroundProperty,
            (_, _) => Copy(presenter, text));

        text.SetValue(SourceProperty, presenter);
        text.SetValue(TokenProperty, token);
        // The first copy makes the text match the presenter right away instead of waiting for a
        // change.
        Copy(presenter, text);
    }

    static void Detach(TextBlock text)
    {
        // The token was stored boxed as object, so it is unboxed back to long here; if either
        // value is missing, there is nothing to unregister.
        if (text.GetValue(SourceProperty) is ContentPresenter presenter &&
            text.GetValue(TokenProperty) is long token)
        {
            presenter.UnregisterPropertyChangedCallback(ContentPresenter.ForegroundProperty, token);
        }

        // Both values are cleared, so a second Detach call finds nothing and does nothing.
        text.SetValue(SourceProperty, null);
        text.SetValue(TokenProperty, null);
    }

    static void Copy(ContentPresenter presenter, TextBlock text)
    {
        // A null presenter foreground leaves the text block's current brush unchanged.
        if (presenter.Foreground is { } brush)
            text.Foreground = brush;
    }
}
