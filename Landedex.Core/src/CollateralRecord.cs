/*
 * Stored collateral with its own Id, whose remaining fields sit in a JsonElement.
 */
using System.Text.Json;

namespace Landedex.Core;

public sealed record CollateralRecord(
    long Id,
    long TypeId,
    long Value,
    string Description,
    JsonElement Details);
