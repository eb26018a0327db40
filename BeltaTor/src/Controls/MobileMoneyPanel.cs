using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// Lists the payments taken for one account and lets a user with
/// RESOLVE_MOBILEMONEYPAYMENT settle a stuck row. Nothing is charged here.
public static class MobileMoneyPanel
{
    /// <summary>
    /// A missing session counts as lacking the permission, so the resolve action is not offered.
    /// </summary>
    static bool Can(string p) => App.Api.Session?.Can(p) == true;

    /// A row still in flight is picked up again on the next tick. The timer
    /// stops the moment nothing is left in flight, so an account with nothing
    /// pending never polls.
    public static RecordList Create(
        Func<XamlRoot> root, string accountPath, long accountId)
    {
        var list = new RecordList();
        AutomationProperties.SetAutomationId(list, "MobileMoneyList");
        // The payments are kept after each load; keeping only the cards would
        // lose the payment behind the row being resolved.
        IReadOnlyList<MobileMoneyPayment> payments = Array.Empty<MobileMoneyPayment>();
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        refresh.Tick += async (_, _) =>
        {
            // Stopping before the reload means a tick never overlaps a running reload; the reload
            // starts the timer again only while a row is still in flight.
            refresh.Stop();
            try { await list.ReloadAsync(); }
            catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException) { }
        };
        // A reload may start the timer again; stopping it here ends polling
        // when the user leaves.
        list.Unloaded += (_, _) => refresh.Stop();
        list.Configure(
            async () =>
            {
                payments = await MobileMoneyApi.MobileMoneyAsync(App.Api, accountPath, accountId);
                // With nothing in flight the timer is left stopped, so polling ends once every
                // payment settles.
                if (payments.Any(p => p.InFlight)) refresh.Start();
                // Detail fields with empty values are left off the card.
                return payments.Select(p => new RecordCard(
                    $"{p.Purpose} UGX {p.Amount}".Trim(),
                    new[] { p.StatusLabel.Length > 0 ? p.StatusLabel : p.Status },
                    new[] { ("Date", p.Created), ("Payment ID", p.ExternalId),
                            ("Phone", p.Msisdn), ("Provider Reference", p.ProviderReference),
                            ("Failure Reason", p.FailureReason), ("Requested By", p.RequestedBy),
                            ("Resolution", p.ResolutionText) }
                        .Where(x => x.Item2.Length > 0)
                        .Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList(),
                    p.Id)).ToList();
            },
            "No mobile money payments on this account.",
            onEdit: Can("RESOLVE_MOBILEMONEYPAYMENT") ? async card =>
            {
                // The card only carries an Id, so the payment is looked up in the list kept from
                // the last load.
                var p = payments.First(x => x.Id == card.Id);
                if (!p.NeedsAttention)
                {
                    await Dialogs.DoneAsync(root(), "Nothing to Resolve",
                        "Only a payment that needs attention can be resolved.");
                    return false;
                }
                var outcome = new ComboBox
                {
                    Header = "Resolution",
                    ItemsSource = new[] { "Posted by Hand", "Money Returned to the Customer" },
                    SelectedIndex = 0,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var transaction = new NumberBox { Header = "Transaction ID Posted by Hand" };
                var note = new TextBox { Header = "Note" };
                if (!await Dialogs.FormAsync(root(), "Resolve Mobile Money Payment",
                        outcome, transaction, note))
                    return false;
                var resolution = outcome.SelectedIndex == 0 ? "POSTED" : "RETURNED";
                // An empty NumberBox reads as NaN, which becomes a null transaction; any other
                // value is truncated to a whole number, so 12.7 becomes 12.
                var txId = double.IsNaN(Numbers.Read(transaction)) ? (long?)null : (long)Numbers.Read(transaction);
                // Validation runs after the form closes, so any problems are shown in a separate
                // dialog and the resolve is abandoned rather than the form being reopened.
                var problems = MobileMoneyApi.ValidateResolve(resolution, txId, note.Text);
                if (problems.Count > 0)
                {
                    await Dialogs.DoneAsync(root(), "Not Resolved", string.Join(" ", problems));
                    return false;
                }
                var describe = resolution == "POSTED"
                    ? $"Mark payment {p.ExternalId} as posted by hand with transaction {txId}?"
                    : $"Mark payment {p.ExternalId} as returned to the customer?";
                if (!await Dialogs.ConfirmAsync(root(), "Resolve Mobile Money Payment", describe))
                    return false;
                // The transaction ID is sent only for POSTED; for RETURNED it is dropped even when
                // one was typed in.
                await MobileMoneyApi.ResolveAsync(App.Api, p.Id,
                    resolution, resolution == "POSTED" ? txId : null, note.Text);
                return true;
            } : null,
            editButton: "Resolve", deleteButton: "Delete");
        return list;
    }
}
