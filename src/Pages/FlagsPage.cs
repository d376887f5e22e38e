/*
 * Shows the PCM's on/off flags as LEDs with text, grouped into one card per entry of Flags.Groups,
 * plus two summary cards above them for selector position and cruise mode. The constructor builds
 * every row once and records each flag's LED and value text in _items. Refresh reads each flag's
 * bit from S.Frames and updates those controls in place. It runs when the page is shown, and on
 * PcmMain or PcmAux frame updates while the page is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelbeVio.Controls;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

public sealed class FlagsPage : PageBase
{
    /// <summary>
    /// Keeps each flag definition with its controls so Refresh can update them without searching
    /// the visual tree.
    /// </summary>
    readonly List<(FlagDef Def, Led Led, TextBlock Out)> _items = new();
    readonly UniformGrid _grid = new() { Columns = 3 };
    readonly TextBlock _selector, _cruise;

    public FlagsPage()
    {
        // Live summary cards on top.
        var top = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 0) };
        // The 7-unit inner margins of the two head cards add up to a 14-unit gap, matching the
        // card spacing below.
        _selector = HeadCard(top, L.T("FOKOZATVÁLASZTÓ (PRNDL)"), new Thickness(0, 0, 7, 14));
        _cruise   = HeadCard(top, L.T("TEMPOMAT ÜZEMMÓD"), new Thickness(7, 0, 0, 14));

        foreach (var group in Flags.Groups)
        {
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = group.Title, Style = (Style)FindResource("T.H2"), Margin = new Thickness(0, 0, 0, 8) });
            foreach (var f in group.Flags)
            {
                // The LED is docked left and the value right, and the label is added last so it
                // fills the middle and wraps there.
                var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
                var led = new Led { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 12, 0) };
                var val = new TextBlock { Text = "–", FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(led, Dock.Left);
                DockPanel.SetDock(val, Dock.Right);
                row.Children.Add(led);
                row.Children.Add(val);
                row.Children.Add(new TextBlock { Text = f.Label, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("B.Text2"), VerticalAlignment = VerticalAlignment.Center });
                col.Children.Add(row);
                _items.Add((f, led, val));
            }
            _grid.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 14, 14), Child = col });
        }

        var page = new StackPanel { Children = { top, _grid } };
        base.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0) };
        // The grid shows three columns at 1000 units or wider, otherwise two; a 900-wide page gets
        // 2.
        SizeChanged += (_, e) => _grid.Columns = e.NewSize.Width >= 1000 ? 3 : 2;
        S.FrameUpdated += OnFrame;
    }

    public override string Subtitle => L.T("A PCM kimenetei, bemenetei és belső állapotai");

    /// <summary>
    /// The same two streams that OnFrame reacts to.
    /// </summary>
    public override StreamId[] Streams => [StreamId.PcmMain, StreamId.PcmAux];

    TextBlock HeadCard(System.Windows.Controls.Panel host, string label, Thickness margin)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("T.Label") });
        var val = new TextBlock { Text = "–", FontFamily = (System.Windows.Media.FontFamily)FindResource("F.Num"), FontSize = 24, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(val);
        host.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = margin, Child = panel });
        return val;
    }

    public override void OnShown() => Refresh();
    /// <summary>
    /// Updates are ignored while the page is hidden; OnShown refreshes from the latest stored
    /// frames instead.
    /// </summary>
    void OnFrame(StreamId s) { if (IsVisible && (s == StreamId.PcmMain || s == StreamId.PcmAux)) Refresh(); }

    void Refresh()
    {
        var frames = S.Frames;
        var on = (System.Windows.Media.Brush)FindResource("B.Text");
        var off = (System.Windows.Media.Brush)FindResource("B.Text3");
        foreach (var (def, led, item) in _items)
        {
            // Bit yields true, false or null. Null shows "–" and passes null to the LED.
            var v = frames.Bit(def.Stream, def.Index, def.Bit);
            led.IsOn = v;
            item.Text = v == true ? L.T(def.On) : v == false ? L.T(def.Off) : "–";
            // Only a true flag uses the bright brush; false and unknown both use the dim one.
            item.Foreground = v == true ? on : off;
        }
        // The two summary texts are derived from the whole frame set rather than from a single
        // bit.
        _selector.Text = Flags.SelectorPosition(frames);
        _cruise.Text = Flags.CruiseMode(frames);
    }
}
