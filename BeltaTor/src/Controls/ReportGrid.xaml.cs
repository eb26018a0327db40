/*
 * Shows a report layout as a table: a header of column titles above a ListView of rows, inside a
 * horizontally scrolling viewer, with a pager underneath unless the layout is a statement. Column
 * widths are estimated once from text lengths, then spread evenly across any spare viewport width.
 * The header and every row grid read the same widths array, so they stay aligned. Clicking a
 * header re-sorts the row list and rebuilds the header, and Render slices the current page from
 * that list and rebuilds the row elements. Clicking a row with a non-empty OpenKind passes its
 * kind and id to the open callback.
 */
using Landedex.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BeltaTor.Controls;

/// <summary>Sortable, horizontally-scrolling report with a fixed paginated window.</summary>
public sealed class ReportGrid : UserControl
{
    private readonly ReportLayout layout;
    private readonly Action<string, long> open;
    /// <summary>
    /// Content-based column widths, fixed after construction; each resize starts again from these.
    /// </summary>
    private readonly double[] natural;
    /// <summary>
    /// Current widths, shared by BuildHead and Row and replaced when the viewport grows.
    /// </summary>
    private double[] widths;
    private readonly ListView rows = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, IsTabStop = false };
    private readonly TextBlock range = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button previous = new() { Content = new FontIcon { Glyph = "\uE76B", FontSize = 12 } };
    private readonly Button next = new() { Content = new FontIcon { Glyph = "\uE76C", FontSize = 12 } };
    private readonly Grid head = new();
    /// <summary>
    /// Rows in display order; Render takes each page from this list.
    /// </summary>
    private List<ReportRow> order;
    /// <summary>
    /// page is zero-based; sortColumn -1 means no sort has been chosen yet.
    /// </summary>
    private int pageSize = 50, page, sortColumn = -1;
    private bool descending;

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public ReportGrid(ReportLayout layout, Action<string, long> open)
    {
        this.layout = layout;
        this.open = open;
        // Starts as a copy of the rows in layout order.
        order = layout.Rows.ToList();
        AutomationProperties.SetAutomationId(this, "ReportTable");
        natural = layout.Columns.Select((c, i) =>
        {
            // A multi-line heading is as wide as its longest line.
            int header = c.Heading.Split('\n').Max(l => l.Length);
            // Only the first 300 rows are measured. The first column adds two characters per
            // indent level, a missing cell counts as zero, and DefaultIfEmpty gives zero when
            // there are no rows.
            int sample = layout.Rows.Take(300).Select(r =>
                i < r.Cells.Count ? r.Cells[i].Length + (i == 0 ? r.Indent * 2 : 0) : 0).DefaultIfEmpty(0).Max();
            // Characters are turned into pixels at 7.8 each plus 36 of padding. For example,
            // heading "Amount" (6+2=8) and a longest cell of 12 give 12*7.8+36 = 129.6. An empty
            // column gives 2*7.8+36 = 51.6, which is raised to 80. The cap is 520 for a
            // statement's first column and 380 otherwise.
            return Math.Clamp(Math.Max(header + 2, sample) * 7.8 + 36, 80,
                i == 0 && layout.Statement ? 520 : 380);
        }).ToArray();
        widths = natural.ToArray();
        // The list is fixed to the total column width so it lines up with the header and scrolls
        // sideways inside the outer ScrollViewer.
        rows.Width = widths.Sum();
        rows.HorizontalAlignment = HorizontalAlignment.Left;
        // The list itself does not scroll vertically.
        ScrollViewer.SetVerticalScrollMode(rows, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
        // Removes the default item padding, minimum height, margin and corners so each row Border
        // fills its item and its columns sit under the header's.
        rows.ItemContainerStyle = new Style(typeof(ListViewItem))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(FrameworkElement.MinHeightProperty, 0d),
                new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(FrameworkElement.MarginProperty, new Thickness(0)),
                new Setter(Control.CornerRadiusProperty, new CornerRadius(0)),
            },
        };
        rows.ItemClick += (_, e) =>
        {
            // Items are the Borders built by Row, tagged with their ReportRow. Rows with an empty
            // OpenKind do nothing when clicked.
            if (e.ClickedItem is FrameworkElement { Tag: ReportRow { OpenKind.Length: > 0 } r })
            {
                open(r.OpenKind, r.OpenId);
            }
        };
        BuildHead();
        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new Border
                {
                    Child = head, Background = Res("BrandTintBrush"),
                    BorderBrush = Res("TableHeadLineBrush"),
                    BorderThickness = new Thickness(0, 0, 0, 2),
                }, rows,
            },
        };
        var body = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        // Spare width, less 2 for the card border, is shared equally. For example, naturals 100
        // and 200 in a 402-wide viewport give an extra of 100, so the targets are 150 and 250. A
        // narrower viewport gives an extra of 0, which keeps the natural widths and shows the
        // scroll bar. If every column is within 1 pixel of its current width, nothing is rebuilt.
        body.SizeChanged += (_, e) =>
        {
            double extra = Math.Max(0, e.NewSize.Width - natural.Sum() - 2);
            var target = natural.Select(w => w + extra / natural.Length).ToArray();
            if (target.Zip(widths).All(p => Math.Abs(p.First - p.Second) < 1)) { return; }
            widths = target; rows.Width = widths.Sum(); BuildHead(); Render();
        };
        var stack = new StackPanel { Children = { body } };
        // Statements get no pager, so Render shows all their rows.
        if (!layout.Statement) { stack.Children.Add(Pager()); }
        Content = new Border
        {
            Child = stack, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("CardLineBrush"), Background = Res("CardBrush"),
        };
        Render();
    }

    /// <summary>
    /// Rebuilds the whole header whenever the widths or the sort state change, giving each column
    /// widths[c] as Row does.
    /// </summary>
    private void BuildHead()
    {
        head.ColumnDefinitions.Clear();
        head.Children.Clear();
        for (int c = 0; c < layout.Columns.Count; c++)
        {
            var column = layout.Columns[c];
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[c]) });
            // Number and percent columns are right-aligned here and in Row.
            bool right = column.Kind is ReportColumnKind.Number or ReportColumnKind.Percent;
            var inner = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Children =
                {
                    new TextBlock
                    {
                        Text = column.Heading, FontSize = 14, FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = sortColumn == c ? Res("BrandDeepBrush") : Res("TextFillColorPrimaryBrush"),
                        TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                    },
                },
            };
            // Only the sorted column gets the direction arrow.
            if (sortColumn == c)
            {
                inner.Children.Add(new FontIcon
                {
                    Glyph = descending ? "\uE70D" : "\uE70E", FontSize = 10,
                    Foreground = Res("BrandDeepBrush"),
                });
            }
            FrameworkElement cell = inner;
            // Outside statements, each heading becomes a sort button. Its padding equals the
            // margin used for statements, so the header height matches either way.
            if (!layout.Statement)
            {
                // A copy is needed because a for-loop variable is shared by every iteration; the
                // lambda would otherwise see Columns.Count.
                int column_index = c;
                var button = new Button
                {
                    Content = inner, Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Padding = new Thickness(14, 13, 14, 13), CornerRadius = new CornerRadius(0),
                };
                AutomationProperties.SetName(button, "Sort by " + column.Heading.Replace('\n', ' '));
                button.Click += (_, _) => Sort(column_index);
                cell = button;
            }
            else
            {
                inner.Margin = new Thickness(14, 13, 14, 13);
            }
            Grid.SetColumn(cell, c);
            head.Children.Add(cell);
        }
    }

    private void Sort(int column)
    {
        // Clicking the same column again flips the direction, and a new column starts ascending:
        // ascending, descending, ascending, and so on.
        descending = sortColumn == column && !descending;
        sortColumn = column;
        var kind = layout.Columns[column].Kind;
        // Sorting always starts from layout.Rows. OrderBy is stable, so tied rows keep their
        // layout order.
        order = descending
            ? layout.Rows.OrderByDescending(r => Key(r)).ToList()
            : layout.Rows.OrderBy(r => Key(r)).ToList();
        // Returns to the first page so the page index stays in range.
        page = 0;
        BuildHead();
        Render();
        // Blank numbers become decimal.MinValue and unparseable dates become DateTime.MinValue, so
        // both come first when ascending. Other columns compare as strings. Within one column
        // every branch returns the same type, so the keys compare with each other.
        IComparable Key(ReportRow r) => kind switch
        {
            ReportColumnKind.Number or ReportColumnKind.Percent => r.Numbers[column] ?? decimal.MinValue,
            ReportColumnKind.Date when DateTime.TryParseExact(r.Cells[column],
                ["d MMM yyyy", "d MMM yyyy HH:mm"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) => d,
            ReportColumnKind.Date => DateTime.MinValue,
            _ => r.Cells[column],
        };
    }

    private FrameworkElement Pager()
    {
        // The selected size starts at the current pageSize of 50.
        var size = new ComboBox { ItemsSource = new[] { 10, 50, 100 }, SelectedItem = pageSize, VerticalAlignment = VerticalAlignment.Center };
        // Changing the size returns to the first page so the old index cannot point past the end.
        size.SelectionChanged += (_, _) => { pageSize = (int)size.SelectedItem; page = 0; Render(); };
        // These buttons do not check bounds themselves; Render disables them at each end.
        previous.Click += (_, _) => { page--; Render(); };
        next.Click += (_, _) => { page++; Render(); };
        AutomationProperties.SetName(previous, "Previous Page");
        AutomationProperties.SetName(next, "Next Page");
        return new Border
        {
            BorderBrush = Res("CardLineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 8, 14, 8),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children =
                {
                    new TextBlock { Text = "Rows per page", VerticalAlignment = VerticalAlignment.Center, Foreground = Res("MutedTextBrush") },
                    size, range, previous, next,
                },
            },
        };
    }

    private void Render()
    {
        // For example, page 2 with size 50 skips 100 rows and takes rows 100–149.
        var source = layout.Statement ? order : order.Skip(page * pageSize).Take(pageSize).ToList();
        if (!layout.Statement)
        {
            // The label is one-based: 120 rows on page 2 (size 50) read "101 – 120 of 120", and an
            // empty report reads "0 – 0 of 0".
            int first = order.Count == 0 ? 0 : page * pageSize + 1;
            range.Text = $"{first:N0} – {Math.Min(order.Count, (page + 1) * pageSize):N0} of {order.Count:N0}";
            previous.IsEnabled = page > 0;
            // Next stays enabled while rows remain after the current page.
            next.IsEnabled = (page + 1) * pageSize < order.Count;
        }
        // Select passes each row's position within the page as the index used for striping.
        rows.ItemsSource = source.Select(Row).ToList();
    }

    private FrameworkElement Row(ReportRow row, int index)
    {
        // These styles are drawn semi-bold.
        bool emphasised = row.Style is "section" or "subtotal" or "total" or "heading";
        var grid = new Grid { MinHeight = 38 };
        for (int c = 0; c < layout.Columns.Count; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[c]) });
            bool right = layout.Columns[c].Kind is ReportColumnKind.Number or ReportColumnKind.Percent;
            // A row shorter than the column list shows empty cells.
            string text = c < row.Cells.Count ? row.Cells[c] : "";
            var cell = new TextBlock
            {
                Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = emphasised ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            if (row.Style == "section") { cell.Foreground = Res("BrandDeepBrush"); }
            if (row.Style == "account") { cell.Foreground = Res("MutedTextBrush"); cell.FontSize = 13; }
            // Long text is cut with an ellipsis, so the full text goes into a tooltip.
            if (text.Length > 40) { ToolTipService.SetToolTip(cell, text); }
            FrameworkElement content = cell;
            // Rules are drawn only under non-empty numeric cells.
            if (right && text.Length > 0)
            {
                // A total closes the statement with a double rule (accounting convention), a subtotal a single.
                if (row.Style is "subtotal" or "total")
                {
                    // A subtotal gets a top line only. A total also gets the outer bottom line
                    // plus the inner Border's bottom line, 2 pixels apart.
                    content = new Border
                    {
                        BorderBrush = Res("BrandDeepBrush"),
                        BorderThickness = new Thickness(0, 1, 0, row.Style == "total" ? 1 : 0),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(6, 4, 0, row.Style == "total" ? 2 : 4),
                        Child = row.Style == "total"
                            ? new Border
                            {
                                BorderBrush = Res("BrandDeepBrush"),
                                BorderThickness = new Thickness(0, 0, 0, 1),
                                Padding = new Thickness(0, 0, 0, 2),
                                Child = cell,
                            }
                            : cell,
                    };
                }
            }
            // Indent is 16 pixels per level in a statement's first column, close to the 2*7.8 =
            // 15.6 allowed for it in the width estimate.
            int indent = c == 0 && layout.Statement ? row.Indent * 16 : 0;
            content.Margin = new Thickness(14 + indent, 6, 14, 6);
            Grid.SetColumn(content, c);
            grid.Children.Add(content);
        }
        // Odd rows of paged reports are striped; statements are not.
        var background = !layout.Statement && index % 2 == 1 ? Res("CanvasBrush") : new SolidColorBrush(Colors.Transparent);
        var item = new Border
        {
            Child = grid, Background = background,
            BorderBrush = Res("CardLineBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Tag = row,
        };
        // Openable rows are announced as "Open" followed by their first cell.
        AutomationProperties.SetName(item, row.OpenKind.Length > 0 ? "Open " + row.Cells.FirstOrDefault() : row.Cells.FirstOrDefault() ?? "");
        return item;
    }
}
