/*
 * Immutable pairing of a deposit kind and id, compared by value.
 */
using Landedex.Core;

namespace BeltaTor.Views
{
    public sealed record DepositRef(DepositKind Kind, long Id);
}
