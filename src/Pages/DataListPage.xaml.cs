/*
 * Shows every PID, grouped into cards, and builds the whole UI in code. Each row has a name, a
 * sparkline, a live value and a unit. The last three follow the row's `PidValue`. Every row is
 * recorded in `_rows` together with its value and its group card. This lets the search box hide
 * rows whose name does not match and hide any card left with no visible rows. On each size change,
 * the cards are split between one column and two, with a width threshold deciding which.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BelbeVio.Controls;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

/// <summary>
/// Full value list – every registered PID with its unit and live value.
/// </summary>
public sealed class DataListPage : PageBase
{
    private readonly TextBox _filter;
    /// <summary>
    /// One entry per PID row, filled by `BuildGroup`; the card reference lets `ApplyFilter` decide
    /// card visibility without walking the visual tree.
    /// </summary>
    private readonly List<(FrameworkElement Row, PidValue Value, Border Card)> _rows = new();
    private readonly Grid _columns = new();
    private readonly StackPanel _left = new();
    private readonly StackPanel _right = new();
    /// <summary>
    /// Null until the first resize, so the first `Relayout` call always applies a layout instead of
    /// matching a stored state.
    /// </summary>
    private bool? _twoColumns;

    public DataListPage()
    {
        _filter = new TextBox { Width = 280, Padding = new(8, 6, 8, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        _filter.TextChanged += (_, _) => ApplyFilter();
        var hint = new TextBlock
        {
            Text = L.T("Keresés a nevek között…"), Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"),
            Margin = new(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The hint sits in the same grid cell over the text box and disappears once any text is
        // typed; because it ignores hit testing, clicks still reach the box.
        _filter.TextChanged += (_, _) => hint.Visibility = _filter.Text.Length == 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var searchBox = new Grid { Margin = new(0, 0, 0, 14), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        searchBox.Children.Add(_filter);
        searchBox.Children.Add(hint);

        // Two columns wide, one column narrow.
        _columns.ColumnDefinitions.Add(new ColumnDefinition());
        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        _columns.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_right, 2);
        _columns.Children.Add(_left);
        _columns.Children.Add(_right);

        // All cards start in the left column in this order; `Relayout` later moves some of them
        // right.
        foreach (var g in new[] { PidGroup.Engine, PidGroup.Injection, PidGroup.Sensors, PidGroup.Transmission, PidGroup.Info })
            _left.Children.Add(BuildGroup(g));

        var root = new DockPanel();
        DockPanel.SetDock(searchBox, System.Windows.Controls.Dock.Top);
        root.Children.Add(searchBox);
        root.Children.Add(new ScrollViewer { Content = _columns, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new(0, 0, 10, 0) });
        Content = root;
        // Layout depends only on the page width, so the column split is rechecked whenever the
        // page is resized.
        SizeChanged += (_, e) => Relayout(e.NewSize.Width);
    }

    public override string Subtitle => L.T("Minden mért érték egy helyen");

    // Every value - the whole point of the page is to show them all.
    public override StreamId[] Streams => new[] { StreamId.PcmMain, StreamId.PcmAux, StreamId.Tcm };

    /// <summary>
    /// Builds one card with a heading and a row for each PID in group `g`, in `Pids.All` order. A
    /// group with no PIDs still yields a card with just its heading.
    /// </summary>
    private Border BuildGroup(PidGroup g)
    {
        var list = new StackPanel();
        list.Children.Add(new TextBlock
        {
            Text = Pids.GroupName(g), Style = (System.Windows.Style)FindResource("T.H2"),
            Margin = new(0, 0, 0, 8),
        });
        var card = new Border
        {
            Style = (System.Windows.Style)FindResource("Card"), Margin = new(0, 0, 0, 14),
            Padding = new(18, 14, 18, 8), Child = list,
        };

        // Skips the separator line above the first row, so only rows after it get a top border.
        bool first = true;
        foreach (var def in Pids.All.Where(p => p.Group == g))
        {
            var v = S.Values[def.Id];
            var row = new Grid { Height = 36 };
            row.ColumnDefinitions.Add(new ColumnDefinition());                         // name
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) }); // wave
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });  // value
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });  // unit
            if (!first)
            {
                row.Children.Add(new Border
                {
                    BorderBrush = (System.Windows.Media.Brush)FindResource("B.Line"),
                    BorderThickness = new(0, 1, 0, 0), Opacity = 0.6,
                }.Also(b => Grid.SetColumnSpan(b, 4)));
            }
            first = false;

            var name = new TextBlock
            {
                Text = def.Name, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("B.Text2"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                ToolTip = def.Name,
            };
            // Tiny trace of the value.
            var spark = new Sparkline
            {
                Source = v, Height = 22, Margin = new(6, 0, 6, 0),
                Stroke = System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8),
            };
            var number = new TextBlock
            {
                FontFamily = (System.Windows.Media.FontFamily)FindResource("F.Num"), FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            number.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = v });
            var unit = new TextBlock
            {
                Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"),
                FontSize = 12, Margin = new(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            unit.SetBinding(TextBlock.TextProperty, new Binding("Unit") { Source = v });

            Grid.SetColumn(spark, 1);
            Grid.SetColumn(number, 2);
            Grid.SetColumn(unit, 3);
            row.Children.Add(name);
            row.Children.Add(spark);
            row.Children.Add(number);
            row.Children.Add(unit);
            list.Children.Add(row);
            // Records the row for filtering; rows are never removed, so `_rows` holds every PID
            // row for the page's lifetime.
            _rows.Add((row, v, card));
        }
        return card;
    }

    // Wide windows get both columns side by side, narrow ones stack them.
    private void Relayout(double width)
    {
        // At 900 or more pixels the page uses two columns. The early return avoids reshuffling
        // children on every resize within the same mode.
        bool two = width >= 900;
        if (two == _twoColumns) return;
        _twoColumns = two;
        // In one-column mode the gap and the right column shrink to zero width, so the left column
        // takes the full width.
        _columns.ColumnDefinitions[1].Width = new GridLength(two ? 14 : 0);
        _columns.ColumnDefinitions[2].Width = two ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // Move the cards back in page order before redistributing.
        var all = _left.Children.Cast<UIElement>().Concat(_right.Children.Cast<UIElement>()).ToList();
        // Both panels are emptied before re-adding, since an element cannot be a child of two
        // panels at once.
        _left.Children.Clear();
        _right.Children.Clear();
        // With the five groups, two-column mode puts Engine and Injection on the left and Sensors,
        // Transmission and Info on the right.
        for (int i = 0; i < all.Count; i++)
            (two && i >= 2 ? _right : _left).Children.Add(all[i]);
        _right.Visibility = two ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void ApplyFilter()
    {
        // Matching is a trimmed, case-insensitive substring test on `PidValue.Name` using the
        // current culture; empty or whitespace-only input shows every row.
        var f = _filter.Text.Trim();
        foreach (var (row, v, _) in _rows)
            row.Visibility = f.Length == 0 || v.Name.Contains(f, StringComparison.CurrentCultureIgnoreCase)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Hide group cards that end up empty.
        foreach (var card in _rows.Select(r => r.Card).Distinct())
            card.Visibility = _rows.Any(r => r.Card == card && r.Row.Visibility == System.Windows.Visibility.Visible)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
}

internal static class Fluent
{
    /// <summary>
    /// Runs `a` on `obj` and returns the same object, so configuration that isn't a settable
    /// property can be chained into an expression.
    /// </summary>
    public static T Also<T>(this T obj, Action<T> a) { a(obj); return obj; }
}
