/*
 * Holds the filters for a fund mapping statistics query: loan statuses, a percentage or amount
 * condition, products, offices and a date range. FundMappingRow holds one result line per office
 * and product, with the outstanding amount and the percentage as text.
 */
using System.Text.Json;

namespace Landedex.Core;

public sealed class FundMappingQuery
{
	public IReadOnlyList<string> Statuses { get; set; } = [];
	public bool ByPercentage { get; set; }
	public string PercentageCondition { get; set; } = "between";
	public decimal? Percentage { get; set; }
	public decimal? MinPercentage { get; set; }
	public decimal? MaxPercentage { get; set; }
	public bool ByAmount { get; set; }
	public string AmountCondition { get; set; } = "between";
	public long? Amount { get; set; }
	public long? MinAmount { get; set; }
	public long? MaxAmount { get; set; }
	public IReadOnlyList<long> Products { get; set; } = [];
	public IReadOnlyList<long> Offices { get; set; } = [];
	public string DateOption { get; set; } = "approvalDate";
	/// <summary>
	/// The defaults are taken from the local clock when the query is created, so a new query covers
	/// the past month up to today.
	/// </summary>
	public DateTime From { get; set; } = DateTime.Today.AddMonths(-1);
	public DateTime To { get; set; } = DateTime.Today;
}

public sealed record FundMappingRow(string Office, string Product, long Count, string Outstanding, string Percentage);
