namespace Landedex.Core;

/// <summary>
/// One dialling flag, <c>code</c> being the international dialling code without
/// the plus. <c>Name</c> is what is shown and searched; <c>Label</c> carries
/// the chip and its row.
/// </summary>
public sealed record Country(string Key, string Name, string Code)
{
    /// <summary>
    /// For Name "Kenya" and Code "254" this reads "Kenya +254".
    /// </summary>
    public string Label => $"{Name} +{Code}";
}
