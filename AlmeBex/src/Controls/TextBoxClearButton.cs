/*
 * Gives the clear button inside text and number boxes a localized accessible name, driven by the
 * NameKey attached property. For a TextBox, the first NameKey set subscribes to Loaded and
 * TextChanged, and each event rebuilds an implicit Button style in the box's resources that
 * carries the translated name. The Hooked flag keeps those handlers from being added twice. For a
 * NumberBox, once it is loaded, the visual tree is searched for its DeleteButton, which gets the
 * default key's translation. InstallNumberBoxStyle separately registers a XAML-defined style as
 * the implicit NumberBox style.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AlmeBex.Core.Services;

namespace AlmeBex.Controls;

// Gives the clear button of text and number boxes a localized accessible name.
public static class TextBoxClearButton
{
    /// <summary>
    /// Used when NameKey reads as null, and always used for a NumberBox's delete button.
    /// </summary>
    public const string DefaultNameKey = "TextBox_ClearTextName";

    /// <summary>
    /// The localization key of the clear button's AutomationProperties.Name.
    /// </summary>
    public static readonly DependencyProperty NameKeyProperty =
        DependencyProperty.RegisterAttached("NameKey", typeof(string), typeof(TextBoxClearButton),
            new PropertyMetadata(defaultValue: null, OnNameKeyChanged));

    public static void SetNameKey(DependencyObject obj, string value) => obj.SetValue(NameKeyProperty, value);

    /// <summary>
    /// Marks a box whose handlers are attached, so a later key change only reapplies.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(TextBoxClearButton), new PropertyMetadata(false));

    private static void OnNameKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // NumberBox goes its own way, and the key it was given is not read.
        if (d is NumberBox numberBox)
        {
            HookNumberBox(numberBox);
            return;
        }

        if (d is not TextBox box)
        {
            return;
        }

        if (box.GetValue(HookedProperty) is true)
        {
            Apply(box);
            return;
        }

        box.SetValue(HookedProperty, true);

        // These handlers capture the box and are never removed; TextChanged reapplies on every
        // edit.
        void apply(object sender, RoutedEventArgs args) => Apply(box);
        box.Loaded += apply;

        void placeholderChanged(object sender, TextChangedEventArgs args) => Apply(box);
        box.TextChanged += placeholderChanged;
    }

    private static bool _numberBoxStyleInstalled;

    /// <summary>Installs the clear button style for <see cref="NumberBox"/> into the given
    /// resources, once.</summary>
    public static void InstallNumberBoxStyle(ResourceDictionary resources)
    {
        // The flag is static, so a different dictionary passed later receives nothing.
        if (_numberBoxStyleInstalled)
        {
            return;
        }

        const string baseUri = "ms-appx:///AlmeBex.Controls/Styles/TextBoxClearButton.xaml";
        var source = new Uri(baseUri);

        var style = new ResourceDictionary { Source = source }["AlmeBexClearButtonStyle"];

        // Keying by the type makes the style implicit for NumberBox within these resources.
        resources[typeof(Microsoft.UI.Xaml.Controls.NumberBox)] = style;

        _numberBoxStyleInstalled = true;
    }

    private static void Apply(TextBox box)
    {
        string id = box.GetValue(NameKeyProperty) as string ?? DefaultNameKey;

        string name = UserSettings.T(id);

        // Keying by typeof(Button) styles the template's buttons, clear button included, and each
        // call replaces the previous style. Foreground is copied as it is at this moment.
        box.Resources ??= [];
        box.Resources[typeof(Button)] = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(Control.ForegroundProperty, box.Foreground),
                new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Control.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(AutomationProperties.NameProperty, name),
            },
        };
    }

    private static void HookNumberBox(NumberBox numberBox)
    {
        void apply(object sender, RoutedEventArgs args) => ForwardToInputBox(numberBox);

        // A box that is already loaded will not raise Loaded for this load, so it applies at once.
        if (numberBox.IsLoaded)
        {
            apply(numberBox, new());
        }
        else
        {
            numberBox.Loaded += apply;
        }
    }

    /// <summary>Sets the localized AutomationProperties.Name on the NumberBox template's
    /// DeleteButton part.</summary>
    private static void ForwardToInputBox(NumberBox numberBox)
    {
        // Depth-first search with an explicit stack that stops at the first match. If no
        // DeleteButton exists, nothing is set.
        var pending = new Stack<DependencyObject>();
        pending.Push(numberBox);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current is Button { Name: "DeleteButton" } b)
            {
                b.SetValue(AutomationProperties.NameProperty, UserSettings.T(DefaultNameKey));
                return;
            }

            int count = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < count; i++)
            {
                pending.Push(VisualTreeHelper.GetChild(current, i));
            }
        }
    }
}
