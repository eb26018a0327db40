/*
 * Builds the shared pieces the institution pages put together: a permission check against the
 * current session, a titled scrolling frame that puts an error bar above the page's parts, a grid
 * of label and value pairs, and a file picker that returns the chosen file's bytes. The pages
 * shown pass their error bar and content into Wrap and set the result as their Content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace BeltaTor.Views;

/// <summary>Shared pieces for the institution region: a scroll page frame, a fields grid, a file picker.</summary>
static class ServicesLayout
{
    /// <summary>
    /// With no session, the null-conditional call yields null and the check falls back to false, so
    /// permission-gated actions stay hidden.
    /// </summary>
    public static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    public static ScrollViewer Wrap(string title, InfoBar problem, params UIElement[] parts)
    {
        var stack = new StackPanel { Spacing = 14, Padding = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        // The error bar sits between the title and every part, so a failure shows above the
        // content.
        stack.Children.Add(problem);
        foreach (var part in parts) stack.Children.Add(part);
        // The stack scrolls as one piece, and the caller sets the returned viewer as its page
        // content.
        return new ScrollViewer { Content = stack };
    }

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
        Margin = new Thickness(0, 8, 0, 0),
    };

    public static VariableSizedWrapGrid Fields(IReadOnlyList<KeyValuePair<string, string>> fields, string id)
    {
        // Every pair gets the same 280 by 56 cell however long its text is, and the cells wrap
        // left to right into rows.
        var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 280, ItemHeight = 56 };
        AutomationProperties.SetAutomationId(grid, id);
        foreach (var field in fields)
        {
            // Each pair becomes a small dimmed label stacked above a semibold value that wraps.
            grid.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = field.Key, Opacity = 0.7, FontSize = 12 },
                    new TextBlock { Text = field.Value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                },
            });
        }
        return grid;
    }

    /// <summary>Open a file picker; returns the bytes and the file name, or nothing if cancelled.</summary>
    public static async Task<(byte[] Bytes, string Name)?> PickFileAsync(params string[] types)
    {
        var picker = new FileOpenPicker();
        // A desktop WinUI picker must be tied to the app window's handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        foreach (var type in types) picker.FileTypeFilter.Add(type);
        var file = await picker.PickSingleFileAsync();
        // Cancelling yields a null file and so a null tuple, and otherwise the whole file is read
        // into memory from its path.
        return file == null ? null : (await File.ReadAllBytesAsync(file.Path), file.Name);
    }
}
