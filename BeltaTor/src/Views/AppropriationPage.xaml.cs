/*
 * Shows one financial year's surplus appropriation, either as a new proposal form or as a
 * read-only saved record with delete, post and dividend actions. OnNavigatedTo loads the data: a
 * saved record by id plus its year's template, or the default template when no id is passed. Build
 * then lays out the field controls, which are reused across builds. While proposing, changing the
 * year reloads the template through Fill, and each edit to one of the four amounts recomputes the
 * retained surplus. Propose validates, confirms and submits; posting reloads the record and
 * rebuilds the page in place.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BeltaTor.Views;

public sealed partial class AppropriationPage : Page
{
    /// <summary>
    /// Root panel for every build; it is wrapped in a ScrollViewer and becomes the page content
    /// when the page is navigated to.
    /// </summary>
    private readonly StackPanel body = new()
    {
        Spacing = 14,
        Padding = new Thickness(24),
        MaxWidth = 860,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Error bar shared by loading, year changes, validation, proposing, deleting and posting;
    /// Build re-adds it under the heading each time.
    /// </summary>
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true,
    };

    private readonly ComboBox yearEnd = new()
    {
        Header = "Financial Year End",
        HorizontalAlignment = HorizontalAlignment.Stretch,
        DisplayMemberPath = nameof(YearChoice.Name),
    };

    private readonly TextBox surplus = new()
    {
        Header = "Surplus for the Year (UGX)",
        IsReadOnly = true,
    };

    private readonly Controls.AmountBox reserve = new();
    private readonly Controls.AmountBox transfer = new();
    private readonly Controls.AmountBox education = new()
    {
        Header = "Education Fund (UGX)",
    };

    private readonly Controls.AmountBox dividend = new()
    {
        Header = "Dividend to Members (UGX)",
    };

    private readonly ComboBox product = new()
    {
        Header = "Share Product Paying the Dividend",
        DisplayMemberPath = nameof(Option.Name),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    private readonly TextBox retained = new()
    {
        Header = "Retained Surplus (UGX)",
        IsReadOnly = true,
    };

    private readonly TextBox resolution = new()
    {
        Header = "AGM Resolution",
        MaxLength = 500,
    };

    /// <summary>
    /// Null while proposing a new appropriation; set to the loaded record in view mode, where it
    /// switches every field to read-only.
    /// </summary>
    private Appropriation? saved;
    /// <summary>
    /// Template figures for the selected year (surplus, reserve minimum, transfer maximum, share
    /// products); replaced whenever the proposing year changes.
    /// </summary>
    private AppropriationTemplate? figures;

    public AppropriationPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Missing session means no permission, so buttons gated by this are hidden.
    /// </summary>
    private static bool Can(string permission)
        => App.Api.Session?.Can(permission) ?? false;

    /// <summary>
    /// Pages are navigated to rather than built in the constructor, so the content and the
    /// recalculation handlers are attached here before any data loads.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(reserve, "AppropriationReserve");
        AutomationProperties.SetAutomationId(retained, "AppropriationRetained");
        Content = new ScrollViewer { Content = body };
        foreach (var box in new[] { reserve, transfer, education, dividend })
            box.TextChanged += (_, _) => Retained();

        try
        {
            // A long parameter opens an existing record; anything else starts a new proposal.
            if (e.Parameter is long id)
            {
                saved = await AppropriationsApi.AppropriationAsync(App.Api, id);
                // The template for the record's own year is still needed for the reserve and
                // transfer limits shown in the headers.
                figures = await AppropriationsApi.AppropriationTemplateAsync(App.Api, saved.YearEnd);
            }
            else
            {
                // A null year asks the API for its default year's template.
                figures = await AppropriationsApi.AppropriationTemplateAsync(App.Api, null);
            }
            Build();
        }
        catch (Exception exc) when (exc is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Build never ran on failure, so the error bar is added to the otherwise empty panel
            // here.
            body.Children.Add(problem);
            FormLayout.Show(problem, exc);
        }
    }

    private void Build()
    {
        // Build is also called again after posting. The field controls are reused and an element
        // has one parent only, so the previous build's rows let them go before the panel is emptied.
        foreach (var row in body.Children.OfType<Grid>()) row.Children.Clear();
        body.Children.Clear();

        var bar = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        bar.Children.Add(back);

        var heading = new TextBlock
        {
            Text = saved is null
                ? "Propose Appropriation"
                : $"Appropriation: Year Ending {Display.Date(saved.YearEnd)}",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"],
        };
        AutomationProperties.SetAutomationId(heading, "AppropriationTitle");

        // Delete, post and dividend buttons appear only for a saved record; a new proposal gets
        // Cancel/Submit at the bottom instead.
        if (saved is not null)
            bar.Children.Add(Actions(saved));

        body.Children.Add(bar);
        body.Children.Add(heading);
        body.Children.Add(problem);

        var t = figures!;
        // Fill sets the same headers, but view mode does not call Fill, so they are set here for
        // both modes.
        reserve.Header =
            $"Statutory Reserve (UGX, at Least {t.StatutoryReservePercent:0.##}%: {t.MinimumStatutoryReserve:N0})";
        transfer.Header =
            $"Share Transfer Fund (UGX, at Most {t.MaximumShareTransferFund:N0})";

        var record = saved is not null;
        if (saved is Appropriation a)
        {
            // A saved record offers only its own year, so the combo cannot show another year.
            yearEnd.ItemsSource = new[] { Year(a.YearEnd) };
            surplus.Text = a.Surplus.ToString("N0");
            reserve.Amount = a.StatutoryReserve;
            transfer.Amount = a.ShareTransferFund;
            education.Amount = a.EducationFund;
            dividend.Amount = a.Dividend;
            // A saved record with no share product gets an empty list and no selection (index -1).
            product.ItemsSource = a.ShareProductId is long p
                ? new[] { new Option(p, a.ShareProductName) }
                : Array.Empty<Option>();
            product.SelectedIndex = a.ShareProductId is null ? -1 : 0;
            resolution.Text = a.Resolution;
        }
        else
        {
            // Proposing: the year list comes from the template's year, and Fill seeds the amounts
            // before the handler below is attached.
            yearEnd.ItemsSource = AppropriationsApi.YearEnds(t.YearEnd).Select(Year).ToList();
            Fill(t);
            yearEnd.SelectionChanged += async (_, _) =>
            {
                var year = (yearEnd.SelectedItem as YearChoice)?.Iso;
                // Skips the reload when the chosen year is already the loaded template's year,
                // which is the case for the initial selection below if the first listed year
                // matches.
                if (year is null || year == figures?.YearEnd) return;
                try
                {
                    figures = await AppropriationsApi.AppropriationTemplateAsync(App.Api, year);
                    Fill(figures);
                }
                catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
                {
                    FormLayout.Show(problem, x);
                }
            };
        }
        // Selecting the first item in proposing mode fires the handler above, which reloads the
        // template if that year differs from the one already loaded.
        yearEnd.SelectedIndex = 0;

        // In view mode the combos are disabled and the text fields read-only, so the record can
        // only change through the action buttons.
        yearEnd.IsEnabled = product.IsEnabled = !record;
        reserve.IsReadOnly = transfer.IsReadOnly = education.IsReadOnly
            = dividend.IsReadOnly = resolution.IsReadOnly = record;

        body.Children.Add(Row(yearEnd, surplus));
        body.Children.Add(Row(reserve, transfer));
        body.Children.Add(Row(education, dividend));
        body.Children.Add(Row(product, retained));
        body.Children.Add(resolution);

        if (saved is Appropriation s)
        {
            // Posted By is added only once posted, and Journal Entry only when the record has a
            // non-empty transaction id, so this row has two to four equal columns.
            var meta = new List<FrameworkElement>
            {
                new TextBox { Header = "Status", Text = s.StatusLabel, IsReadOnly = true },
                new TextBox { Header = "Proposed By", Text = s.ProposedBy, IsReadOnly = true },
            };
            if (s.Posted)
                meta.Add(new TextBox { Header = "Posted By", Text = s.PostedBy, IsReadOnly = true });
            if (s.JournalTransactionId.Length > 0)
                meta.Add(new TextBox { Header = "Journal Entry", Text = s.JournalTransactionId, IsReadOnly = true });
            body.Children.Add(Row(meta.ToArray()));
        }

        // Recomputed after all amounts are set, because assigning amounts above may fire
        // TextChanged before every box has its value.
        Retained();
        // Saved records stop here; the Cancel and Submit buttons are for proposals only.
        if (record) return;

        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel },
        };
        // Without create permission the form still renders but offers only Cancel.
        if (Can("CREATE_SACCOAPPROPRIATION"))
        {
            var proposing = FormLayout.Submit();
            proposing.Click += async (_, _) => await Propose();
            actions.Children.Add(proposing);
        }
        body.Children.Add(actions);
    }

    /// <summary>
    /// The reserve is always reset to the new year's minimum, while the other amounts keep what the
    /// user typed and only become 0 when empty.
    /// </summary>
    private void Fill(AppropriationTemplate t)
    {
        reserve.Header =
            $"Statutory Reserve (UGX, at Least {t.StatutoryReservePercent:0.##}%: {t.MinimumStatutoryReserve:N0})";
        transfer.Header =
            $"Share Transfer Fund (UGX, at Most {t.MaximumShareTransferFund:N0})";
        surplus.Text = t.Surplus.ToString("N0");
        reserve.Amount = t.MinimumStatutoryReserve;
        transfer.Amount ??= 0;
        education.Amount ??= 0;
        dividend.Amount ??= 0;
        product.ItemsSource = t.ShareProducts;
        // A single share product is preselected; with several, the user must choose.
        if (t.ShareProducts.Count == 1) product.SelectedIndex = 0;

        // Already appropriated takes precedence over a zero or negative surplus; otherwise any
        // earlier message is closed.
        if (t.AlreadyAppropriated)
            FormLayout.Show(problem, "This year's surplus has already been appropriated.");
        else if (t.Surplus <= 0)
            FormLayout.Show(problem, "There is no surplus to appropriate for this year.");
        else
            problem.IsOpen = false;
        Retained();
    }

    /// <summary>
    /// Retained surplus is the year's surplus minus the four allocations, with empty boxes counted
    /// as 0. Example: surplus 1,000,000, reserve 200,000, transfer empty, education 50,000,
    /// dividend 300,000 gives 450,000. It is not clamped, so over-allocation shows as a negative
    /// figure.
    /// </summary>
    private void Retained()
    {
        // The saved record's surplus wins over the template's; 0 applies before anything has
        // loaded.
        var surplus = saved?.Surplus ?? figures?.Surplus ?? 0;
        var retained = surplus
            - (reserve.Amount ?? 0)
            - (transfer.Amount ?? 0)
            - (education.Amount ?? 0)
            - (dividend.Amount ?? 0);
        this.retained.Text = retained.ToString("N0");
    }

    private StackPanel Actions(Appropriation a)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // The dividend can be approved only when the record declared one on a share product; this
        // button stays available even after posting.
        if (a.DividendId is not null && a.ShareProductId is not null)
        {
            var approve = new Button { Content = "Approve Dividend" };
            approve.Click += (_, _) => Frame.Navigate(typeof(DividendsPage));
            panel.Children.Add(approve);
        }

        // Posted records cannot be deleted or posted again, so only the dividend button remains.
        if (a.Posted) return panel;

        if (Can("DELETE_SACCOAPPROPRIATION"))
        {
            var delete = new Button
            {
                Content = "Delete",
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 180, 35, 24)),
            };
            delete.Click += async (_, _) =>
            {
                if (!await Controls.Dialogs.ConfirmAsync(XamlRoot, "Delete Appropriation",
                        $"Delete the proposed appropriation for the year ending {Display.Date(a.YearEnd)}?"))
                    return;
                try
                {
                    await AppropriationsApi.DeleteAppropriationAsync(App.Api, a.Id);
                    // After deletion the record no longer exists, so the page returns to the
                    // previous one.
                    Frame.GoBack();
                }
                catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
                {
                    FormLayout.Show(problem, x);
                }
            };
            panel.Children.Add(delete);
        }
        if (Can("POST_SACCOAPPROPRIATION"))
        {
            var post = new Button
            {
                Content = "Post Appropriation",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"],
            };
            post.Click += async (_, _) =>
            {
                // The dividend clause is added to the confirmation only when a dividend is
                // actually being declared.
                var payout = a.Dividend > 0
                    ? ", and the dividend is declared on the share product for approval"
                    : "";
                if (!await Controls.Dialogs.ConfirmAsync(XamlRoot, "Post Appropriation",
                        $"Post the appropriation for the year ending {Display.Date(a.YearEnd)}? A journal entry moves the amounts from Retained Earnings to the reserves, the education fund and Dividends Payable{payout}."))
                    return;
                try
                {
                    await AppropriationsApi.PostAppropriationAsync(App.Api, a.Id);
                    await Controls.Dialogs.DoneAsync(XamlRoot, "Appropriation Posted", "The appropriation was posted.");
                    // The record is reloaded so Build shows Posted By and the journal entry, and
                    // the delete and post buttons disappear.
                    saved = await AppropriationsApi.AppropriationAsync(App.Api, a.Id);
                    Build();
                }
                catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
                {
                    FormLayout.Show(problem, x);
                }
            };
            panel.Children.Add(post);
        }

        return panel;
    }

    private static YearChoice Year(string iso) => new(iso, Display.Date(iso));

    private sealed record YearChoice(string Iso, string Name);

    /// <summary>
    /// Validation runs before the confirmation dialog, so invalid input never reaches the user
    /// prompt or the server.
    /// </summary>
    private async Task Propose()
    {
        var t = figures!;
        var mistakes = AppropriationsApi.Validate(t, reserve.Amount ?? 0, transfer.Amount ?? 0,
            education.Amount ?? 0, dividend.Amount ?? 0,
            (product.SelectedItem as Option)?.Id, resolution.Text);
        if (mistakes.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", mistakes));
            return;
        }

        // Falls back to the template's year when no year item is selected.
        var year = (yearEnd.SelectedItem as YearChoice)?.Iso ?? t.YearEnd;
        var confirmed = await Controls.Dialogs.ConfirmAsync(XamlRoot, "Propose Appropriation",
            $"Propose the appropriation of UGX {t.Surplus:N0} for the year ending {Display.Date(year)}? Nothing is posted until it is approved and posted.");
        if (!confirmed) return;

        try
        {
            var id = await AppropriationsApi.ProposeAsync(App.Api, AppropriationsApi.Body(
                year, reserve.Amount ?? 0, transfer.Amount ?? 0, education.Amount ?? 0,
                dividend.Amount ?? 0, (product.SelectedItem as Option)?.Id, resolution.Text));
            await Controls.Dialogs.DoneAsync(XamlRoot, "Appropriation Proposed", "It is posted once approved.");
            // The form is left first; a positive id then reopens this page on the new record in
            // view mode.
            Frame.GoBack();
            if (id > 0) Frame.Navigate(typeof(AppropriationPage), id);
        }
        catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, x);
        }
    }

    /// <summary>
    /// Plain ColumnDefinitions default to star width, so the items share the row equally and each
    /// is stretched to fill its column.
    /// </summary>
    internal static Grid Row(params FrameworkElement[] items)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        for (var i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            items[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(items[i], i);
            grid.Children.Add(items[i]);
        }
        return grid;
    }
}
