/*
 * A form spec paired with an optional record id.
 */
using Landedex.Core;

namespace BeltaTor.Views;

public sealed record FormRef(FormSpec Spec, long? Id = null);
