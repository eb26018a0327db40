using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Services;

/// <summary>The ceiling on a loan paid out in cash at the counter.</summary>
public static class PayOutByCash
{
    /// <summary>The most a cash payout may be, in UGX; a larger loan goes out another way.</summary>
    public const long LimitUgx = 5_000_000;
}

/// <summary>
/// The checks on a disbursement's payout choices that pay out through the ledger's own payment
/// types. Mobile money is checked by its own flow, so it is not listed here.
/// </summary>
public static class PayOutBy
{
    /// <summary>The payout choices these checks cover.</summary>
    public static readonly IReadOnlyList<string> Values = ["Cash", "Bank", "Customer's Savings"];

    /// <summary>
    /// Whether the form can be confirmed for <paramref name="how"/>: an amount above zero (cash no
    /// more than <see cref="PayOutByCash.LimitUgx"/>), and for cash and bank a payment type. The
    /// form re-runs this on every edit to enable Confirm, so a form that fails is refused quietly:
    /// <paramref name="tell"/> is not called, since a second dialog cannot open over the form.
    /// </summary>
    public static bool Valid(string? how, AmountBox amount, ComboBox type, Func<string, Task> tell)
    {
        if (amount.Amount is not > 0) return false;
        if (how == "Cash" && amount.Amount > PayOutByCash.LimitUgx) return false;
        return how == "Customer's Savings" || type.SelectedItem is PaymentTypeChoice;
    }
}
