/*
 * Builds a record's forms page in code on navigation. The parameter must be a RecordFormsRef, or
 * the cast throws. It supplies the title's record name, and the scope and record for a FormCards
 * list. Back returns through the frame, and cards load only after the scrolling layout becomes
 * page content.
 */
namespace BeltaTor.Views;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>
/// Navigation parameter for RecordFormsPage; Scope and Record may be null and are passed unchanged
/// to FormCards.
/// </summary>
public sealed record RecordFormsRef(string RecordName, string? Scope, FormRecord? Record);
public sealed partial class RecordFormsPage : Page { public RecordFormsPage() { InitializeComponent(); } protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) { var parameter = (RecordFormsRef)e.Parameter; StackPanel content = new() { Spacing = 14, Padding = new Thickness(24) }; Button back = new() { Content = "Back" }; back.Click += (_, _) => Frame.GoBack(); content.Children.Add(back); TextBlock title = new() { Text = "Forms: " + parameter.RecordName, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["TitleTextBlockStyle"], TextWrapping = TextWrapping.Wrap }; AutomationProperties.SetAutomationId(title, "RecordFormsTitle"); content.Children.Add(title); FormCards cards = new(() => XamlRoot, null, [], parameter.Record, parameter.RecordName, false, parameter.Scope); content.Children.Add(cards.View); Content = new ScrollViewer { Content = content }; await cards.LoadAsync(); } }
