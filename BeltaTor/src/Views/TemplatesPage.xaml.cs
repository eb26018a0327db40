using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace BeltaTor.Views;

/// <summary>Notification templates: rows with the name above the type and
/// entity and the template body clipped to its first 120 characters (no HTML
/// markup), create and edit with the placeholder mapper, and delete.</summary>
public sealed partial class TemplatesPage : Page
{
  private readonly RecordList list = new();
  private readonly InfoBar problem =
    new() { Severity = InfoBarSeverity.Error, IsClosable = true };
  private IReadOnlyList<MessageTemplate> templates = [];

  public TemplatesPage() => InitializeComponent();

  /// <summary>
  /// Without a session every permission check is false, which hides create, edit and delete.
  /// </summary>
  private static bool Can(string permission) =>
    App.Api.Session?.Can(permission) ?? false;

  protected override async void OnNavigatedTo(
    Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
  {
    AutomationProperties.SetAutomationId(list, "TemplateList");
    list.Configure(
      async () =>
      {
        // The loaded list is kept so onEdit can find the full template by the card's Id.
        templates = await SystemExtrasApi.TemplatesAsync(App.Api);
        return templates.Select(t => new RecordCard(
            t.Name,
            [Title(t.Type), Title(t.Entity)],
            t.Text.Length == 0
              ? []
              : [new KeyValuePair<string, string>("Text", Preview(t.Text))],
            t.Id,
            ""))
          .ToList();
      },
      "No templates yet.",
      addButton: Can("CREATE_TEMPLATE") ? "Create Template" : null,
      onAdd: () => Edit(null),
      onEdit: Can("UPDATE_TEMPLATE")
        ? card => Edit(
            templates.First(t => t.Id == card.Id))
        : null,
      onDelete: Can("DELETE_TEMPLATE")
        ? async card =>
        {
          // Declining the prompt returns false before any delete request is sent.
          if (!await Dialogs.ConfirmAsync(
                XamlRoot, "Delete Template",
                $"Delete the template \"{card.Title}\"?"))
            return false;
          await SystemExtrasApi.DeleteTemplateAsync(App.Api, card.Id);
          return true;
        }
        : null,
      editButton: "Edit",
      deleteButton: "Delete");

    // Problems go in a banner above the list rather than replacing it.
    var host = new Grid { Padding = new(24), RowSpacing = 12 };
    host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    host.RowDefinitions.Add(
      new RowDefinition { Height = new(1, GridUnitType.Star) });
    host.Children.Add(problem);
    host.Children.Add(list);
    Content = host;
    // Row 0 holds the banner, whose height is Auto, and the list fills the remaining star row.
    Grid.SetRow(list, 1);
    try
    {
      await list.ReloadAsync();
    }
    catch (Exception ex) when (ex is ApiException or HttpRequestException
      or TaskCanceledException)
    {
      FormLayout.Show(problem, ex);
    }
  }

  /// <summary>"SMS" stays capitalised, everything else gets only its first
  /// letter capitalised ("Email").</summary>
  private static string Title(string s) =>
    s.Length == 0 ? s
      : s.ToUpperInvariant() == "SMS" ? "SMS"
      : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();

  /// <summary>The body as plain text for the row listing: markup stripped
  /// (so no HTML source shows) and clipped to the first 120 characters.</summary>
  private static string Preview(string html)
  {
    // Tags become spaces so that words on either side of a tag don't run together. &nbsp; is the
    // only entity decoded.
    var plain = Regex.Replace(html, "<[^>]+>", " ").Replace("&nbsp;", " ");
    plain = Regex.Replace(plain, @"\s+", " ").Trim();
    // A 200-character plain body shows as its first 120 characters plus "…", which is 121
    // characters in all.
    return plain.Length <= 120 ? plain : plain[..120] + "…";
  }

  private async Task<bool> Edit(MessageTemplate? t)
  {
    var tenant = App.Api.Session?.Tenant ?? "";
    var entity = new ComboBox
    {
      Header = "Entity",
      ItemsSource = SystemExtrasApi.TemplateEntities,
      DisplayMemberPath = nameof(Option.Name),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      SelectedItem = SystemExtrasApi.TemplateEntities.First(
        o => o.Id == (t == null ? 0L : SystemExtrasApi.EntityId(t.Entity)))
    };
    var type = new ComboBox
    {
      Header = "Type",
      ItemsSource = SystemExtrasApi.TemplateTypes,
      DisplayMemberPath = nameof(Option.Name),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      SelectedItem = SystemExtrasApi.TemplateTypes.First(
        o => o.Id == (t == null ? 0L : SystemExtrasApi.TypeId(t.Type)))
    };
    var name = new TextBox { Header = "Name", Text = t?.Name ?? "" };
    var text = new TextBox
    {
      Header = "Text",
      Text = t?.Text ?? "",
      AcceptsReturn = true,
      TextWrapping = TextWrapping.Wrap,
      MinHeight = 140,
      MaxHeight = 260
    };
    // Only the first mapper can be edited here. A new template starts with the defaults for entity
    // 0, which matches the entity preselected below.
    var mapper = t?.Mappers.FirstOrDefault()
      ?? SystemExtrasApi.DefaultMapper(0, tenant);
    var mapperKey = new TextBox { Header = "Placeholder Source Key", Text = mapper.Key };
    var mapperValue = new TextBox { Header = "Placeholder Source", Text = mapper.Value };

    // Changing the entity carries its own suggested placeholder mapping.
    entity.SelectionChanged += (_, _) =>
    {
      // This handler is attached after SelectedItem is set, so opening an existing template keeps
      // its stored mapper. A later entity change overwrites whatever was typed into both mapper
      // boxes.
      if (entity.SelectedItem is not Option o) return;
      var defaults = SystemExtrasApi.DefaultMapper(o.Id, tenant);
      mapperKey.Text = defaults.Key;
      mapperValue.Text = defaults.Value;
    };

    // UI automation addresses these controls by these AutomationIds.
    AutomationProperties.SetAutomationId(name, "TemplateName");
    AutomationProperties.SetAutomationId(text, "TemplateText");

    // Placeholder shortcuts: click one to insert it into the text box at
    // the caret; the button text is the inserted placeholder itself.
    var insert = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 6
    };
    foreach (var p in new[] { "{{clientName}}", "{{accountNo}}",
      "{{officeName}}", "{{loanAmount}}" })
    {
      var button = new Button { Content = p, FontSize = 12 };
      button.Click += (_, _) =>
      {
        // The caret position is read before Text is replaced and then restored after the inserted
        // placeholder. Any selected text is kept, and the placeholder goes in at the start of the
        // selection.
        var pos = text.SelectionStart;
        text.Text = text.Text.Insert(pos, p);
        text.SelectionStart = pos + p.Length;
      };
      insert.Children.Add(button);
    }

    if (!await Dialogs.FormAsync(XamlRoot,
      t == null ? "Create Template" : $"Edit Template: {t.Name}",
      entity, type, name, insert, text, mapperKey, mapperValue))
      return false;
    // Whitespace-only input counts as empty. The dialog has already closed by this point, so
    // nothing is saved.
    if (name.Text.Trim().Length == 0 || text.Text.Trim().Length == 0)
    {
      await Dialogs.DoneAsync(XamlRoot, "Not Saved",
        "Enter the template name and text.");
      return false;
    }
    // Only the first mapper comes from the two boxes, with id 0. Any further mappers of an edited
    // template are sent back unchanged through Skip(1).
    var body = SystemExtrasApi.TemplateBody(
      name.Text, ((Option)entity.SelectedItem).Id,
      ((Option)type.SelectedItem).Id, text.Text,
      [new(0, mapperKey.Text.Trim(), mapperValue.Text.Trim()),
       .. t?.Mappers.Skip(1) ?? []]);
    if (t == null)
      await SystemExtrasApi.CreateTemplateAsync(App.Api, body);
    else
      await SystemExtrasApi.UpdateTemplateAsync(App.Api, t.Id, body);
    await Dialogs.DoneAsync(XamlRoot,
      t == null ? "Template Created" : "Template Updated",
      $"The template \"{name.Text.Trim()}\" was saved.");
    return true;
  }
}
