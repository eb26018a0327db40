/*
 * Builds the shared layout for write forms: a title, an error InfoBar, the given fields
 * left-aligned in order, and a row with Cancel followed by the submit button, all inside a
 * ScrollViewer. Show opens the InfoBar with a message. It shows an ApiException's own message, and
 * any other exception gets a fixed connection message. Field, Submit and OpenCreated supply the
 * header, the accent button and the post-save navigation that the form pages reuse.
 */
using System;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Shared chrome for write forms.</summary>
internal static class FormLayout
{
    public static ScrollViewer Build(string title, InfoBar problem, Button submit, Action cancel, params UIElement[] fields)
    {
        var cancelButton = new Button { Content = "Cancel" };
        cancelButton.Click += (_, _) => cancel();
        var content = new StackPanel
        {
            Spacing = 14, Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new TextBlock { Text = title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                problem,
            },
        };
        foreach (var field in fields)
        {
            // Only a FrameworkElement has HorizontalAlignment, so any other UIElement is added
            // with its alignment untouched.
            if (field is FrameworkElement element)
                element.HorizontalAlignment = HorizontalAlignment.Left;
            content.Children.Add(field);
        }
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancelButton, submit } });
        return new ScrollViewer { Content = content };
    }

    public static void Show(InfoBar bar, string message) { bar.Message = message; bar.IsOpen = true; }

    /// <summary>
    /// An ApiException carries a message worth showing. Any other exception, such as a network
    /// failure, gets the generic connection text instead.
    /// </summary>
    public static void Show(InfoBar bar, Exception ex) => Show(bar, ex is ApiException x
        ? x.Message : "Landedex could not be reached. Check your connection and try again.");

    /// <summary>Puts <paramref name="label"/> on the control as its header and hands the control back.</summary>
    public static FrameworkElement Field(string label, FrameworkElement control)
    {
        // A control of any other type comes back unchanged, and the label is dropped without any
        // error.
        switch (control)
        {
            case ComboBox box: box.Header = label; break;
            case TextBox box: box.Header = label; break;
            case NumberBox box: box.Header = label; break;
            case CalendarDatePicker box: box.Header = label; break;
        }
        return control;
    }

    /// <summary>The accent-styled submit button every write form shares, tagged for automation.</summary>
    public static Button Submit()
    {
        var button = new Button { Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        AutomationProperties.SetAutomationId(button, "FormSubmit");
        return button;
    }

    /// <summary>Replace this blank form with the created record's page (back returns to the catalog list).</summary>
    public static void OpenCreated(Frame frame, CatalogSpec spec, long id)
    {
        frame.Navigate(typeof(CatalogViewPage), new CatalogRef(spec, id));
        // Navigate pushes the form onto the back stack. Removing that last entry makes Back skip
        // the blank form and return to whatever was before it. The count check stops the removal
        // when the stack is empty.
        if (frame.BackStack.Count > 0) frame.BackStack.RemoveAt(frame.BackStack.Count - 1);
    }
}
