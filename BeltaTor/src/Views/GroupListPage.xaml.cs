using System.Net.Http;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>A group the user can act on.</summary>
public sealed record GroupRef(long Id, string Name);
