namespace Landedex.Core;

/// <summary>The joint mode and count allowed of a savings product.</summary>
public sealed record JointPolicy(string Mode, int? MaximumHolders);

/// <summary>
/// Joint accounts: the joint policy of a savings product.
/// </summary>
public static class JointAccountsApi
{
    /// <summary>The modes the policy holds, with the wording the page uses for each.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Modes =
    [
        ("SINGLE_ONLY", "Single Only"),
        ("SINGLE_OR_JOINT", "Single or Joint"),
        ("JOINT_ONLY", "Joint Only"),
    ];

    /// <summary>The label of a mode code.</summary>
    public static string Label(string mode)
        => Modes.FirstOrDefault(m => m.Code == mode).Label ?? "";

    /// <summary>The joint policy of a savings product.</summary>
    public static async Task<JointPolicy> JointPolicyAsync(this LedgerApi api, long productId)
        => Policy(await api.GetAsync($"savingsproducts/{productId}/joint-account-policy"));

    /// <summary>
    /// A missing or non-string jointMode gives "", which Validate reports as missing. A missing
    /// maximumHolders stays null rather than getting a default.
    /// </summary>
    internal static JointPolicy Policy(System.Text.Json.JsonElement p)
        => new(p.TryGetProperty("jointMode", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String
                   ? m.GetString() ?? "" : "",
               p.TryGetProperty("maximumHolders", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.Number
                   ? n.GetInt32() : null);

    /// <summary>What the form blocks the save for.</summary>
    public static IReadOnlyList<string> Validate(JointPolicy p)
    {
        // Problems are collected rather than returned on the first one, so the form can show them
        // all at once.
        var problems = new List<string>();
        // Only the three codes in Modes pass. An empty or unknown mode counts as not chosen.
        if (Modes.All(m => m.Code != p.Mode)) problems.Add("Account Holders is required.");
        // Null fails here too. That matters because the save unwraps MaximumHolders with .Value,
        // so a policy must pass this check before it is saved.
        if (p.MaximumHolders is not (>= 2 and <= 10))
            problems.Add("Maximum Account Holders must be from 2 to 10.");
        return problems;
    }

    /// <summary>Save the joint policy.</summary>
    public static Task UpdateJointPolicyAsync(this LedgerApi api, long productId, JointPolicy p)
        => api.PutAsync($"savingsproducts/{productId}/joint-account-policy",
                        new Dictionary<string, object?>
                        {
                            ["jointMode"] = p.Mode,
                            ["maximumHolders"] = p.MaximumHolders!.Value,
                        });
}
