/*
 * Shows and edits an institution's branding: uploaded asset files such as logos, stamp and
 * signature, plus color, customer-care and communication settings, with each action button shown
 * only when the matching permission check passes. Load fetches the settings into the shared values
 * dictionary and the file list, then rebuilds host from scratch. The upload, delete and edit paths
 * each call Load again after success, so the page reflects the server's state. API, HTTP and
 * cancellation failures are caught and shown in the problem InfoBar instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class BrandingPage : Page
{
    /// <summary>
    /// One error bar shared by every failure path on the page; each caught exception is routed here
    /// through FormLayout.Show.
    /// </summary>
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    readonly StackPanel host = new() { Spacing = 12 };
    /// <summary>
    /// Holds the settings from the latest successful BrandingAsync call. Edit reads its starting
    /// texts from here and diffs against it, and the Edit button is only created after this
    /// assignment succeeds.
    /// </summary>
    Dictionary<string, string> values = new();

    public BrandingPage() => InitializeComponent();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Replaces the page content with the wrapped layout on every navigation, then loads data
        // into host.
        Content = ServicesLayout.Wrap("Brand & Communications", problem, host);
        await Load();
    }

    async Task Load()
    {
        // Clearing first means a failed fetch leaves only the error bar and no stale rows or
        // buttons.
        host.Children.Clear();
        try
        {
            values = await BrandingApi.BrandingAsync(App.Api);
            var files = await BrandingApi.BrandingFilesAsync(App.Api);

            // Editing settings requires UPDATE_SUBSCRIPTION.
            if (ServicesLayout.Can("UPDATE_SUBSCRIPTION"))
            {
                var edit = new Button
                {
                    Content = "Edit",
                    Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"]
                };
                AutomationProperties.SetAutomationId(edit, "BrandingEdit");
                edit.Click += async (_, _) => await Edit();
                host.Children.Add(edit);
            }

            host.Children.Add(ServicesLayout.Heading("Logos, Stamp & Signature"));
            var assets = new StackPanel { Spacing = 8 };
            foreach (var (code, label, types) in BrandingApi.Assets)
            {
                var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                // files is keyed by asset code. In its value tuple, Item1 is the document id
                // passed to download and delete, and Item2 is the file name shown in the row.
                bool has = files.TryGetValue(code, out var f);
                row.Children.Add(new TextBlock
                {
                    Text = label,
                    Width = 180,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                });
                row.Children.Add(new TextBlock
                {
                    Text = has ? f.Item2 : "Not uploaded",
                    Width = 260,
                    Opacity = has ? 1 : 0.7,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                    TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis
                });
                // Uploading or replacing requires CREATE_SUBSCRIPTION. The has flag tells Upload
                // whether this replaces an existing file.
                if (ServicesLayout.Can("CREATE_SUBSCRIPTION"))
                {
                    var up = new Button { Content = has ? "Replace" : "Upload" };
                    AutomationProperties.SetAutomationId(up, "Branding_" + code);
                    up.Click += async (_, _) => await Upload(code, label, types, has);
                    row.Children.Add(up);
                }
                if (has)
                {
                    // Per-row copy of the file tuple, captured by this row's Download and Delete
                    // handlers.
                    var bytes = f;
                    var dl = new Button { Content = "Download" };
                    dl.Click += async (_, _) =>
                    {
                        try
                        {
                            // Splits the stored name for saving, e.g. "logo.png" becomes name
                            // "logo" and extension ".png". The download runs through the supplied
                            // delegate.
                            await ReportFiles.SaveAsync(System.IO.Path.GetFileNameWithoutExtension(bytes.Item2), false, () => SubscriptionApi.DownloadInstitutionDocumentAsync(App.Api, bytes.Item1), System.IO.Path.GetExtension(bytes.Item2));
                        }
                        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                        {
                            FormLayout.Show(problem, ex);
                        }
                    };
                    row.Children.Add(dl);
                    // Deleting requires UPDATE_SUBSCRIPTION, the same permission as editing.
                    if (ServicesLayout.Can("UPDATE_SUBSCRIPTION"))
                    {
                        var del = new Button { Content = "Delete", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 180, 35, 24)) };
                        del.Click += async (_, _) =>
                        {
                            // Declining the confirmation returns before any API call.
                            if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete " + label, "Delete the " + label + "?"))
                            {
                                return;
                            }
                            try
                            {
                                await SubscriptionApi.DeleteInstitutionDocumentAsync(App.Api, bytes.Item1);
                                await Dialogs.DoneAsync(XamlRoot, label + " Deleted", "The " + label + " was deleted.");
                                // Reloading rebuilds every row, so this asset then shows "Not
                                // uploaded" with an Upload button.
                                await Load();
                            }
                            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                            {
                                FormLayout.Show(problem, ex);
                            }
                        };
                        row.Children.Add(del);
                    }
                }
                assets.Children.Add(row);
            }
            host.Children.Add(assets);

            host.Children.Add(ServicesLayout.Heading("Colors"));
            // Each color entry pairs a settings key (Item1) with a display label (Item2). A null
            // or empty value is shown as "Not set".
            host.Children.Add(ServicesLayout.Fields(BrandingApi.Colors
                .Select(c => new KeyValuePair<string, string>(c.Item2, string.IsNullOrEmpty(values[c.Item1]) ? "Not set" : values[c.Item1])).ToList(),
                "BrandingColors"));

            host.Children.Add(ServicesLayout.Heading("Customer Care"));
            // A customer phone of exactly 12 characters is shown without its first three, e.g.
            // "256772123456" becomes "🇺🇬 +256 772123456". Any other length is shown unchanged.
            host.Children.Add(ServicesLayout.Fields(BrandingApi.Contacts.Select(c => new KeyValuePair<string, string>(c.Item2, string.IsNullOrEmpty(values[c.Item1]) ? "Not set" : c.Item1 == "customerPhone" && values[c.Item1].Length == 12 ? "🇺🇬 +256 " + values[c.Item1].Substring(3) : values[c.Item1])).ToList(), "BrandingContacts"));

            host.Children.Add(ServicesLayout.Heading("Communication"));
            host.Children.Add(ServicesLayout.Fields(BrandingApi.Communication
                .Select(c => new KeyValuePair<string, string>(c.Item2, string.IsNullOrEmpty(values[c.Item1]) ? "Not set" : values[c.Item1])).ToList(), "BrandingCommunication"));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>
    /// Picks a file limited to the asset's allowed types, confirms, uploads, then reloads. The
    /// picked tuple carries the content in Item1 and the file name in Item2.
    /// </summary>
    async Task Upload(string code, string label, string[] types, bool replace)
    {
        var file = await ServicesLayout.PickFileAsync(types);
        // A null result means the picker was dismissed, so nothing happens.
        if (file is null)
        {
            return;
        }
        // The replace wording tells the user that the previous file stays in the upload history.
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Upload " + label,
                replace ? $"Replace the current {label} with \"{file.Value.Item2}\"? The previous file is kept in the upload history." : $"Upload \"{file.Value.Item2}\" as the {label}?"))
        {
            return;
        }
        try
        {
            // The replace flag goes to the server so it treats the upload as a replacement.
            await SubscriptionApi.UploadInstitutionDocumentAsync(App.Api, code, file.Value.Item1, file.Value.Item2, replace);
            await Dialogs.DoneAsync(XamlRoot, label + " Uploaded", file.Value.Item2 + " is now the " + label + ".");
            await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>
    /// Builds one form from the current values, validates and trims the entries, then sends only
    /// the fields that differ from the loaded settings.
    /// </summary>
    async Task Edit()
    {
        var boxes = new Dictionary<string, TextBox>();
        var fields = new List<FrameworkElement>();
        foreach (var (code, label) in BrandingApi.Colors)
        {
            // MaxLength 7 fits a "#RRGGBB" color such as the placeholder.
            fields.Add(boxes[code] = new TextBox { Header = label, Text = values[code], PlaceholderText = "#1976D2", MaxLength = 7 });
        }
        foreach (var (code, label, limit) in BrandingApi.Communication)
        {
            // Communication fields take their length limit from the tuple. Only statementFooter
            // accepts line breaks.
            fields.Add(boxes[code] = new TextBox { Header = label, Text = values[code], MaxLength = limit, AcceptsReturn = code == "statementFooter", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        }

        // The phone uses PhoneField, so it stays out of boxes and is merged into next by hand
        // further down.
        var phone = new PhoneField { Header = "Customer Care Phone" };
        phone.Set(values["customerPhone"]);
        AutomationProperties.SetAutomationId(phone, "Brand_customerPhone");
        fields.Add(phone);
        foreach (var (code, label, limit) in BrandingApi.Contacts.Where(c => c.Item1 != "customerPhone"))
        {
            fields.Add(boxes[code] = new TextBox { Header = label, Text = values[code], MaxLength = limit });
        }

        // Gives each text box the automation id "Brand_" plus its settings key, matching the phone
        // field's id pattern.
        foreach (var kv in boxes)
        {
            AutomationProperties.SetAutomationId(kv.Value, "Brand_" + kv.Key);
        }

        // If the form is dismissed, every edit is discarded.
        if (!await Dialogs.FormAsync(XamlRoot, "Edit Brand & Communications", fields.ToArray()))
        {
            return;
        }

        var next = boxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text.Trim());
        next["customerPhone"] = phone.Value.Trim();
        // Validate returns a list of messages. Any message blocks saving, and they are all shown
        // together, joined with spaces.
        var bad = BrandingApi.Validate(next);
        if (bad.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", bad));
            return;
        }
        // Changes compares the loaded values with the edited ones. If nothing differs, no request
        // is sent.
        var changes = BrandingApi.Changes(values, next);
        if (changes.Count == 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "No Changes", "Nothing was changed.");
            return;
        }
        try
        {
            // Only the changed fields are sent, and the page reloads afterwards so values matches
            // the server again.
            await SubscriptionApi.UpdateProfileAsync(App.Api, changes);
            await Dialogs.DoneAsync(XamlRoot, "Brand & Communications Updated", "The changes were saved.");
            await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }
}
