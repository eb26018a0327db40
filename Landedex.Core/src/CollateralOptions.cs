/*
 * Groups the selectable collateral types, tenures and registration kinds as read-only lists.
 */
using System.Collections.Generic;

namespace Landedex.Core;

public sealed record CollateralOptions(
    IReadOnlyList<Option> Types,
    IReadOnlyList<CodeOption> Tenures,
    IReadOnlyList<CodeOption> Registrations);
