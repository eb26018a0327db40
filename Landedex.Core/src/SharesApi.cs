/*
 * Maps a share account's status JSON to a ShareStage, offers the lifecycle actions for that stage,
 * and builds and posts their command bodies. It also loads the template and product list that feed
 * an application, reads an existing application back into NewShareAccount, validates it and posts
 * or puts it. Actions run StageOf, then ActionsFor, then RunShareActionAsync through ActionBody.
 * Applications pass through Validate before ApplicationBody, because ApplicationBody dereferences
 * the nullable product, shares and savings account fields.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Share accounts (API doc shares sections 5, 13–14; client docs 14 and 20): the
/// application list and the approve / activate / apply-additional / redeem / close
/// lifecycle.
/// </summary>
public static class SharesApi
{
    /// <summary>
    /// The pattern every date is written in, and the value sent in each body's dateFormat field.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Flags are tested in a fixed order and the first true one wins, so a status with both
    /// approved and active true maps to Approved. A non-object status, or one with no true flag,
    /// gives Other.
    /// </summary>
    public static ShareStage StageOf(JsonElement status)
    {
        bool F(string n) => status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        return F("submittedAndPendingApproval") ? ShareStage.Pending
            : F("approved") ? ShareStage.Approved
            : F("active") ? ShareStage.Active
            : F("closed") ? ShareStage.Closed
            : ShareStage.Other;
    }

    /// <summary>
    /// Closed and Other offer no actions. Undo Approval has an empty DateField, so ActionBody sends
    /// no date, format or locale for it.
    /// </summary>
    public static IReadOnlyList<ShareAction> ActionsFor(ShareStage stage) => stage switch
    {
        ShareStage.Pending => new[]
        {
            new ShareAction("Approve", "approve", "approvedDate", "Approved On"),
            new ShareAction("Reject", "reject", "rejectedDate", "Rejected On", Danger: true),
        },
        ShareStage.Approved => new[]
        {
            new ShareAction("Activate", "activate", "activatedDate", "Activated On", AsksNote: false),
            new ShareAction("Undo Approval", "undoapproval", "", "", Danger: true, AsksNote: false),
        },
        ShareStage.Active => new[]
        {
            new ShareAction("Apply Additional Shares", "applyadditionalshares", "requestedDate",
                "Requested On", AsksShares: true, AsksPaymentType: true, AsksNote: false),
            new ShareAction("Redeem Shares", "redeemshares", "requestedDate", "Requested On",
                AsksShares: true, AsksNote: false),
            new ShareAction("Close", "close", "closedDate", "Closed On", Danger: true),
        },
        _ => Array.Empty<ShareAction>(),
    };

    /// <summary>
    /// The date string is sent as given, so it must already follow DateFormat. For actions that ask
    /// for shares, a null share count throws at the Value access. A note is sent only when the
    /// action asks for one and it is not blank after trimming.
    /// </summary>
    public static Dictionary<string, object> ActionBody(ShareAction a, string date,
        int? shares, decimal? unitPrice, long? paymentTypeId, string note)
    {
        var body = new Dictionary<string, object>();
        if (a.DateField.Length > 0)
        {
            body[a.DateField] = date;
            body["dateFormat"] = DateFormat;
            body["locale"] = "en";
        }
        if (a.AsksShares)
        {
            body["requestedShares"] = shares!.Value;
            if (unitPrice.HasValue) body["unitPrice"] = unitPrice.Value;
        }
        if (a.AsksPaymentType && paymentTypeId.HasValue) body["paymentTypeId"] = paymentTypeId.Value;
        if (a.AsksNote && note.Trim().Length > 0) body["note"] = note.Trim();
        return body;
    }

    /// <summary>
    /// The action's Command becomes the command query parameter on the account path.
    /// </summary>
    public static Task RunShareActionAsync(this LedgerApi api, long accountId, ShareAction a,
        string date, int? shares, decimal? unitPrice, long? paymentTypeId, string note)
        => api.PostAsync($"accounts/share/{accountId}?command={a.Command}",
            ActionBody(a, date, shares, unitPrice, paymentTypeId, note), default);

    /// <summary>
    /// Share account template for a client and product (shares section 4): the client's
    /// eligible savings accounts, the current unit price and the default number of shares.
    /// </summary>
    public static async Task<(
        IReadOnlyList<Option> Accounts, decimal? UnitPrice, int? DefaultShares)>
        ShareTemplateAsync(this LedgerApi api, long clientId, long productId)
    {
        // Each option label joins the product name and the account number with a space, then
        // trims. For example, "Basic" and "000123" give "Basic 000123", and a missing part leaves
        // no stray space.
        var first = await api.GetAsync(
            $"accounts/share/template?clientId={clientId}&productId={productId}", default);
        var accounts = first.TryGetProperty("clientSavingsAccounts", out var sa)
            && sa.ValueKind == JsonValueKind.Array
            ? sa.EnumerateArray().Select(a => new Option(a.GetProperty("id").GetInt64(),
                (((a.TryGetProperty("productName", out var n) ? n.GetString() : "")) + " "
                 + (a.TryGetProperty("accountNo", out var an) ? an.GetString() : "")).Trim())).ToList()
            : new List<Option>();
        // Unit price and default shares stay null unless the template gives them as numbers.
        decimal? unitPrice = first.TryGetProperty("currentMarketPrice", out var up)
            && up.ValueKind == JsonValueKind.Number ? up.GetDecimal() : null;
        int? defaultShares = first.TryGetProperty("defaultShares", out var ds)
            && ds.ValueKind == JsonValueKind.Number ? ds.GetInt32() : null;
        return (accounts, unitPrice, defaultShares);
    }

    public static async Task<IReadOnlyList<Option>> ShareProductsAsync(this LedgerApi api)
    {
        var json = await api.GetAsync("products/share", default);
        // The product list may come as a paged object with pageItems or as a bare array, and both
        // are enumerated the same way.
        var items = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("pageItems", out var pi) ? pi : json;
        return items.EnumerateArray()
            .Select(x => new Option(x.GetProperty("id").GetInt64(), x.GetProperty("name").GetString() ?? ""))
            .ToList();
    }

    /// <summary>An application loaded for editing (shares section 5, template=true).</summary>
    public static async Task<NewShareAccount> ShareApplicationAsync(this LedgerApi api, long accountId)
        => Application(await api.GetAsync($"accounts/share/{accountId}?template=true", default));

    /// <summary>
    /// Shares sum numberOfShares over the matching purchasedShares entries. For example, entries of
    /// 10 and 5 with status 100 plus 20 with status 300 give 15. A total of 0 becomes null.
    /// </summary>
    internal static NewShareAccount Application(JsonElement a)
    {
        long? N(string n) => a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : null;
        // Requested shares: the application's own number; only pending entries (status 100) count.
        int shares = a.TryGetProperty("purchasedShares", out var ps) && ps.ValueKind == JsonValueKind.Array
            ? ps.EnumerateArray()
                .Where(x => x.TryGetProperty("status", out var st)
                    && st.TryGetProperty("id", out var sid) && sid.GetInt32() == 100)
                .Sum(x => x.GetProperty("numberOfShares").GetInt32())
            : 0;
        // The timeline date is rendered by Display.Date and parsed back with the "d MMM yyyy"
        // pattern. Empty or unparsable text falls back to today.
        var submitted = a.TryGetProperty("timeline", out var tl)
            && tl.TryGetProperty("submittedOnDate", out var sd)
            && Display.Date(sd) is { Length: > 0 } d
            && DateTime.TryParseExact(d, "d MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var ds)
                    ? ds
                    : DateTime.Today;
        // PaymentTypeId is not read here and stays null. Validate skips the payment-type check
        // only when create is false.
        return new NewShareAccount
        {
            ClientId = N("clientId") ?? 0,
            ProductId = N("productId"),
            SavingsAccountId = N("savingsAccountId"),
            SubmittedOn = submitted,
            Shares = shares > 0 ? shares : null,
        };
    }

    /// <summary>Update body for an existing application, with the unit price when known.</summary>
    public static Task UpdateShareApplicationAsync(this LedgerApi api, long accountId,
        NewShareAccount a, decimal? unitPrice)
    {
        // Without a unit price, the PUT body is identical to the create body.
        var body = ApplicationBody(a);
        if (unitPrice.HasValue) body["unitPrice"] = unitPrice.Value;
        return api.PutAsync($"accounts/share/{accountId}", body, default);
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first, and an empty list means the
    /// application passes. Submitted On is compared by date only, so later today is still allowed.
    /// </summary>
    public static IReadOnlyList<string> Validate(NewShareAccount a, DateTime today,
        bool create = true)
    {
        var e = new List<string>();
        if (a.ProductId is null) e.Add("Product is required.");
        if (a.Shares is null or <= 0) e.Add("Number of shares must be more than zero.");
        if (a.SavingsAccountId is null) e.Add("Choose the savings account for dividends and payments.");
        if (create && a.PaymentTypeId is null) e.Add("Payment Type is required.");
        if (a.SubmittedOn.Date > today.Date) e.Add("Submitted On cannot be in the future.");
        return e;
    }

    public static Dictionary<string, object> ApplicationBody(NewShareAccount a)
    {
        // submittedDate and applicationDate both come from SubmittedOn, and charges are always
        // sent as an empty array.
        var body = new Dictionary<string, object>
        {
            ["clientId"] = a.ClientId,
            ["productId"] = a.ProductId!.Value,
            ["submittedDate"] = a.SubmittedOn.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["applicationDate"] = a.SubmittedOn.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["requestedShares"] = a.Shares!.Value,
            ["savingsAccountId"] = a.SavingsAccountId!.Value,
            ["locale"] = "en",
            ["dateFormat"] = DateFormat,
            ["charges"] = Array.Empty<object>(),
        };
        if (a.PaymentTypeId.HasValue) body["paymentTypeId"] = a.PaymentTypeId.Value;
        return body;
    }

    public static async Task<long> ApplyForSharesAsync(this LedgerApi api, NewShareAccount a)
    {
        // Returns the new account's resourceId, or 0 when the response has none.
        var result = await api.PostAsync("accounts/share", ApplicationBody(a), default);
        return result.TryGetProperty("resourceId", out var r) ? r.GetInt64() : 0;
    }
}
