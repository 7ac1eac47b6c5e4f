/*
 * Lets XAML elements take their text from UiText keys through an attached Properties value.
 * Setting the value applies the keys at once. For a FrameworkElement, the first change also hooks
 * Loaded and Unloaded, so the element is subscribed to UiText.Changed only while loaded and its
 * text is reapplied whenever the language changes. A private Registered flag keeps those hooks
 * from being attached more than once per control.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;

namespace Tiny11Builder.App;

/// <summary>
/// The Properties value holds semicolon-separated "Property=key" pairs, for example
/// "Header=Source.PublishedHash;PlaceholderText=Source.PublishedHashPlaceholder". Each key is looked up through UiText and assigned to the
/// named property.
/// </summary>
public static class Translation
{
    public static readonly DependencyProperty PropertiesProperty =
        DependencyProperty.RegisterAttached(
            "Properties",
            typeof(string),
            typeof(Translation),
            new PropertyMetadata("", OnPropertiesChanged));

    /// <summary>
    /// Marks a control whose Loaded and Unloaded handlers are already attached.
    /// </summary>
    private static readonly DependencyProperty RegisteredProperty =
        DependencyProperty.RegisterAttached(
            "Registered",
            typeof(bool),
            typeof(Translation),
            new PropertyMetadata(false));

    public static string GetProperties(DependencyObject element)
        => (string)element.GetValue(PropertiesProperty);

    public static void SetProperties(DependencyObject element, string value)
        => element.SetValue(PropertiesProperty, value);

    private static void OnPropertiesChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // Applies immediately, even before the element is loaded.
        Apply(element);
        // Elements that are not FrameworkElements get only this one-time apply and do not follow
        // later language changes.
        if (element is not FrameworkElement control || (bool)control.GetValue(RegisteredProperty))
        {
            return;
        }

        // Using one delegate instance per control lets the unsubscribe calls remove exactly this
        // handler.
        Action refresh = () => Apply(control);
        control.SetValue(RegisteredProperty, true);
        control.Loaded += (_, _) =>
        {
            // Removing before adding keeps a control that loads again without an Unloaded in
            // between from being subscribed twice.
            UiText.Changed -= refresh;
            UiText.Changed += refresh;
            // Reapplies on load to pick up any language change that happened while the control was
            // unloaded.
            Apply(control);
        };
        // Unsubscribing stops the static event from updating, and holding onto, a control that is
        // no longer loaded.
        control.Unloaded += (_, _) => UiText.Changed -= refresh;
    }

    private static void Apply(DependencyObject element)
    {
        // Entries are trimmed and empty ones dropped, so "Text=A; ;" yields a single entry.
        foreach (string entry in GetProperties(element).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = entry.IndexOf('=');
            // Skips entries that have no '=' and entries with an empty property name such as
            // "=Key".
            if (separator <= 0)
            {
                continue;
            }

            string property = entry[..separator];
            // The key is everything after the first '='.
            string text = UiText.Get(entry[(separator + 1)..]);
            // A property name that does not match the element's type falls through and is silently
            // ignored.
            switch (property)
            {
                case "Text" when element is TextBlock block: block.Text = text; break;
                case "Content" when element is ContentControl control: control.Content = text; break;
                case "Header" when element is TextBox box: box.Header = text; break;
                case "Header" when element is ComboBox combo: combo.Header = text; break;
                case "Header" when element is NumberBox number: number.Header = text; break;
                case "Header" when element is ToggleSwitch toggle: toggle.Header = text; break;
                case "Header" when element is Expander expander: expander.Header = text; break;
                case "PlaceholderText" when element is TextBox editable: editable.PlaceholderText = text; break;
                case "OffContent" when element is ToggleSwitch toggle: toggle.OffContent = text; break;
                case "OnContent" when element is ToggleSwitch toggle: toggle.OnContent = text; break;
                case "Title" when element is InfoBar info: info.Title = text; break;
                case "Message" when element is InfoBar info: info.Message = text; break;
                case "Title" when element is ContentDialog dialog: dialog.Title = text; break;
                case "PrimaryButtonText" when element is ContentDialog dialog: dialog.PrimaryButtonText = text; break;
                case "SecondaryButtonText" when element is ContentDialog dialog: dialog.SecondaryButtonText = text; break;
                case "CloseButtonText" when element is ContentDialog dialog: dialog.CloseButtonText = text; break;
                // The automation entries apply to any element, whatever its control type.
                case "AutomationProperties.Name":
                    AutomationProperties.SetName(element, text);
                    break;
                case "AutomationProperties.HelpText":
                    AutomationProperties.SetHelpText(element, text);
                    break;
            }
        }
    }
}
