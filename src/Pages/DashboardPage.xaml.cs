/*
 * Builds a dashboard of large readout tiles, one per PID id stored in `S.Settings.Dashboard`, plus
 * a strip of smaller info readouts underneath. Each tile wraps a live `PidValue`, an accent colour
 * and the list of PIDs it may switch to. Assigning a new value to a tile writes that PID's id back
 * into the same settings slot and saves the settings, so the choice persists. Most info readouts
 * bind straight to a `PidValue`. The gear-selector and cruise readouts have no value to bind to,
 * so `OnFrame` writes their text on each `PcmMain` frame.
 */
using System.Windows.Controls;
using System.Windows.Data;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

/// <summary>
/// Trip-computer style dashboard page. Big tiles drive the selected readouts.
/// </summary>
public partial class DashboardPage : PageBase
{
    /// <summary>
    /// One dashboard slot; `_index` ties it to its position in `S.Settings.Dashboard` so a new
    /// selection overwrites the right entry.
    /// </summary>
    public sealed class Tile : Observable
    {
        public Tile(int index, PidValue value, System.Windows.Media.Color accent,
            System.Collections.Generic.IReadOnlyList<PidValue> choices)
        {
            _index = index; _value = value; Accent = accent; Choices = choices;
        }

        private readonly int _index;
        private PidValue _value;

        /// <summary>PIDs the tile can show, for the metric chooser.</summary>
        public System.Collections.Generic.IReadOnlyList<PidValue> Choices { get; }
        public System.Windows.Media.Color Accent { get; }

        public PidValue Value
        {
            get => _value;
            set
            {
                // A null selection is ignored, and nothing is saved when `Set` reports no change,
                // so re-picking the current PID leaves the settings file untouched.
                if (value is null || !Set(ref _value, value)) return;
                S.Settings.Dashboard[_index] = value.Def.Id;
                S.Settings.Save();
            }
        }
    }

    private readonly System.Windows.Controls.TextBlock _selector;
    private readonly System.Windows.Controls.TextBlock _cruise;

    public DashboardPage()
    {
        InitializeComponent();

        // Only PIDs formatted as `U8` or `U16` are offered in the chooser; every tile shares this
        // one list.
        var choices = Pids.All
            .Where(p => p.Format is PidFormat.U8 or PidFormat.U16)
            .Select(p => S.Values[p.Id])
            .ToList();
        // The tile index `i` selects both the settings slot and the accent, so slot 0 gets the
        // first colour in `Accents`, slot 1 the second, and so on.
        Tiles.ItemsSource = S.Settings.Dashboard
            .Select((id, i) => new Tile(i, S.Values[id], Accents[i], choices))
            .ToList();

        AddInfo(L.T("Üzemidő"), S.Values["1-57"]);
        AddInfo(L.T("Aktív hibakód"), S.Values["1-42"]);
        // These two readouts get no binding; their returned text blocks are kept and filled by
        // `OnFrame`.
        _selector = AddInfo(L.T("Váltókar"), null);
        _cruise = AddInfo(L.T("Tempomat"), null);
        AddInfo(L.T("PCM kalibráció"), S.Values["1-45"]);
        AddInfo(L.T("Váltó kalibráció"), S.Values["3-39"]);
        S.FrameUpdated += OnFrame;
    }

    // Accent colour per tile.
    private static readonly System.Windows.Media.Color[] Accents =
    {
        System.Windows.Media.Color.FromRgb(0xFF, 0x8A, 0x1F),
        System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8),
        System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99),
        System.Windows.Media.Color.FromRgb(0xA7, 0x8B, 0xFA),
        System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24),
        System.Windows.Media.Color.FromRgb(0xF4, 0x72, 0xB6),
    };

    public override string Subtitle => L.T("Élő adatok – a műszerek fejlécében választható, mit mutassanak");

    public override StreamId[] Streams => new[] { StreamId.PcmMain, StreamId.PcmAux, StreamId.Tcm };

    /// <summary>
    /// Adds a label-over-value panel to `InfoStrip` and returns the value text block. With a
    /// `PidValue` the text tracks its `Text` property; with null it stays "–" until code sets it.
    /// </summary>
    private System.Windows.Controls.TextBlock AddInfo(string label, PidValue? v)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new(0, 0, 12, 0) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label.ToUpperInvariant(),
            Style = (System.Windows.Style)FindResource("T.Label"),
        });
        var value = new System.Windows.Controls.TextBlock
        {
            Text = "–",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("F.Num"),
            FontSize = 18,
            Margin = new(0, 3, 0, 0),
            Foreground = (System.Windows.Media.Brush)FindResource("B.Text"),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        };
        if (v is not null)
            value.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                new System.Windows.Data.Binding("Text") { Source = v });
        panel.Children.Add(value);
        InfoStrip.Children.Add(panel);
        return value;
    }

    private void OnFrame(StreamId s)
    {
        // The selector and cruise text come only from the `PcmMain` stream, and work is skipped
        // while the page is hidden.
        if (s != StreamId.PcmMain || !IsVisible) return;
        _selector.Text = Flags.SelectorPosition(S.Frames);
        _cruise.Text = Flags.CruiseMode(S.Frames);
    }
}
