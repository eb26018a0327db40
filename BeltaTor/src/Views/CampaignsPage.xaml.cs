/*
 * Defines a campaign reference passed between pages.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed record CampaignRef(bool Email, long? Id, bool Edit = false);
