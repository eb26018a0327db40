/*
 * Holds a client's id and name, with a create flag that defaults to false.
 */
namespace BeltaTor.Views;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

public sealed record CollateralRef(long ClientId, string ClientName, bool Create = false);
