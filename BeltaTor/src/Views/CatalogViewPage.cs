/*
 * On navigation the page takes a CatalogRef, a spec with a record id, and Load rebuilds the body:
 * the back bar first, then the record's name and its label-value pairs read through
 * CatalogDetailAsync. Edit and delete buttons join the back bar only after that read succeeds and
 * only when the spec has a CatalogActions entry. API, network and timeout failures become a
 * closable error bar inserted below the back bar.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// One record of a catalogue: its name and every label and value
/// <see cref="ProductCatalog.CatalogDetailAsync"/> reads, with the edit and delete its
/// catalogue's <see cref="CatalogActions"/> entry allows, as on <see cref="CatalogPage"/>.
/// </summary>
public sealed partial class CatalogViewPage : Page
{
    /// <summary>
    /// Set in OnNavigatedTo before Load or any button uses it.
    /// </summary>
    private CatalogRef target = null!;
    private readonly StackPanel body = new() { Spacing = 16, Padding = new Thickness(24) };

    public CatalogViewPage() => InitializeComponent();

    private static bool Can(string permission) => CatalogActions.Can(permission);

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The parameter must be a CatalogRef; any other value throws an InvalidCastException here.
        target = (CatalogRef)e.Parameter;
        Content = new ScrollViewer { Content = body };
        await Load();
    }

    private async Task Load()
    {
        // Clearing first lets Load run again without stacking a second copy of the record.
        body.Children.Clear();
        var bar = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        bar.Children.Add(back);
        // The back bar is added before the read, so Back stays usable when the read fails.
        body.Children.Add(bar);
        try
        {
            var (name, pairs) = await ProductCatalog.CatalogDetailAsync(App.Api, target.Spec, target.Id);
            // A record with an empty name is titled with the catalogue's title instead.
            var title = new TextBlock { Text = name.Length > 0 ? name : target.Spec.Title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
            AutomationProperties.SetAutomationId(title, "CatalogRecordName");
            body.Children.Add(title);
            // Each fact takes a fixed 260 by 56 cell and the cells wrap into as many columns as
            // the width allows; long values are trimmed with an ellipsis.
            var facts = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 260, ItemHeight = 56 };
            foreach (var (label, value) in pairs)
                facts.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = label, Opacity = 0.7, FontSize = 12 },
                        new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    },
                });
            body.Children.Add(facts);
            // The buttons are added only after a successful read, so a failed one leaves just Back
            // on the bar.
            if (CatalogActions.For(target.Spec) is { } a)
                bar.Children.Add(Actions(a, name));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
    }

    /// <summary>
    /// Edit opens the catalogue's form on this record; Delete asks first and returns to the list.
    /// </summary>
    private StackPanel Actions(CatalogActions a, string name)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Unlike the list page, Edit here does not depend on OpensForm.
        if (Can(a.UpdatePermission))
        {
            var edit = new Button { Content = "Edit" };
            AutomationProperties.SetAutomationId(edit, "CatalogEdit");
            edit.Click += (_, _) => Frame.Navigate(a.Form, a.Parameter(target.Id));
            actions.Children.Add(edit);
        }
        if (a.Delete is { } delete && Can(a.DeletePermission))
        {
            var remove = new Button { Content = "Delete", Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 180, 35, 24)) };
            AutomationProperties.SetAutomationId(remove, "CatalogDelete");
            remove.Click += async (_, _) =>
            {
                // The prompt names the record when it has a name; otherwise an entity "Product"
                // reads "Delete this product?".
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete " + a.Entity, $"Delete {(name.Length > 0 ? name : "this " + a.Entity.ToLowerInvariant())}? This cannot be undone."))
                    return;
                try
                {
                    await delete(target.Id);
                    // Back only after a successful delete; a failure leaves the page and shows
                    // the error.
                    Frame.GoBack();
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
            };
            // The panel is returned even when empty, which adds nothing visible to the bar.
            actions.Children.Add(remove);
        }
        return actions;
    }

    /// <summary>
    /// Index 1 puts the error just below the back bar, which Load always adds first.
    /// </summary>
    private void Problem(Exception ex) => body.Children.Insert(1, new InfoBar
    {
        Severity = InfoBarSeverity.Error,
        IsOpen = true,
        IsClosable = true,
        Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.",
    });
}
