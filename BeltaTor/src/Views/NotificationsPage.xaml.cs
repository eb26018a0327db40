/*
 * Lists the signed-in user's notifications in two lists, New and Earlier, each loading from the
 * API and refreshed together. The unread loader records the unread ids, and the earlier list
 * leaves those ids out, so the unread list has to load first; ReloadAll keeps that order. Cards
 * are mapped back to notification ids through a shared dictionary filled while cards are built.
 * The open, clear and mark-read actions use that dictionary for their API calls.
 */
using System.Runtime.CompilerServices;
using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>The signed-in user's notifications.</summary>
public sealed partial class NotificationsPage : Page
{
    /// <summary>
    /// Keyed by card instance rather than by card value, so two cards with the same fields still
    /// resolve to their own notification id.
    /// </summary>
    private readonly Dictionary<RecordCard, long> ids = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Replaced on each unread load, so the Earlier filter uses the set from the most recent one.
    /// </summary>
    private HashSet<long> unreadIds = new();

    public NotificationsPage()
    {
        InitializeComponent();
        var unread = new RecordList();
        var read = new RecordList();

        unread.Configure(async () =>
        {
            var list = await PersonalApi.NotificationsAsync(App.Api, false);
            unreadIds = list.Select(n => n.Id).ToHashSet();
            return Cards(list);
        }, emptyMessage: "You're all caught up.",
           onEdit: async card =>
           {
               // Marks the notification read before navigating, using the id stored when this card
               // was built.
               await PersonalApi.MarkNotificationReadAsync(App.Api, ids[card]);
               ShellPage.OpenEntity(Frame, card.Kind, card.Id);
               return false;
           },
           onDelete: card => DismissAsync(card),
           editButton: "Open", deleteButton: "Clear");

        unread.UseToolbar(() => new[]
        {
            ("Mark All as Read", (Func<Task<bool>>)(async () => { await PersonalApi.MarkNotificationsReadAsync(App.Api); await ReloadAll(); return false; }), false),
            ("Clear All", (Func<Task<bool>>)ClearAll, true),
        });

        read.Configure(async () =>
        {
            var list = await PersonalApi.NotificationsAsync(App.Api, true);
            // An id returned by both queries appears only under New: unread {4, 7} and read {2, 4}
            // shows only 2 under Earlier.
            return Cards(list.Where(n => !unreadIds.Contains(n.Id)));
        }, emptyMessage: "No earlier notifications.",
           onEdit: card => { ShellPage.OpenEntity(Frame, card.Kind, card.Id); return Task.FromResult(false); },
           onDelete: card => DismissAsync(card),
           editButton: "Open", deleteButton: "Clear");

        // Unread reloads before read so the Earlier filter sees the current unread ids.
        async Task ReloadAll() { await unread.ReloadAsync(); await read.ReloadAsync(); }
        async Task<bool> DismissAsync(RecordCard card)
        {
            // The id comes from the dictionary, so this card must have been built by Cards.
            await PersonalApi.ClearNotificationAsync(App.Api, ids[card]);
            await ReloadAll();
            return false;
        }
        async Task<bool> ClearAll()
        {
            // Declining the confirmation returns here with no API call.
            if (!await Controls.Dialogs.ConfirmAsync(XamlRoot, "Clear All Notifications", "Clear all your notifications? Other staff keep theirs.")) return false;
            await PersonalApi.ClearNotificationsAsync(App.Api);
            await read.ReloadAsync();
            return true;
        }
        Loaded += async (_, _) => await ReloadAll();

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 12, Padding = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = "Notifications", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    new TextBlock { Text = "New", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
                    unread,
                    new TextBlock { Text = "Earlier", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
                    read,
                },
            },
        };
    }

    /// <summary>
    /// The type label becomes a tag only when it is non-empty; otherwise the card gets an empty tag
    /// list. Each card built is recorded in ids against its notification id before the list is
    /// returned.
    /// </summary>
    private IReadOnlyList<RecordCard> Cards(IEnumerable<Notification> list) =>
        list.Select(n => { var card = new RecordCard(n.Content, PersonalApi.NotificationTypeLabel(n.Entity) is { Length: > 0 } label ? [label] : [], new[] { KeyValuePair.Create("When", n.When) }, n.ObjectId, n.Entity); ids[card] = n.Id; return card; }).ToList();
}
