/*
 * Builds the guided mode-4 test pages. TestPageBase supplies widget factories and a two-column
 * layout, and IdlePage and InjectorPage use them to drive the PCM through S. A test starts with
 * RequireConnection, then S.StartControlAsync with a frame from Mode4.Frame, and the page locks
 * its inputs only if that start succeeds. A test ends through S.StopControlAsync, or through
 * S.LeavePageAsync when the page is hidden, and is followed by ResetUi. Btn's click wrapper and
 * Enable share the _lockedButtons set, so setter buttons must be toggled through Enable rather
 * than by setting IsEnabled directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelbeVio.Controls;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

/// <summary>
/// Base for the control-mode test pages (mode 4): a danger callout, a settings
/// card with setter buttons and a live readout panel beside it – the shared
/// guided-test layout.
/// </summary>
public abstract class TestPageBase : PageBase
{
    // Buttons pinned disabled during an active test: Btn's click wrapper
    // re-enables its button on completion, and a pinned button must survive that.
    private readonly HashSet<Button> _lockedButtons = [];

    /// <summary>
    /// Accent colours that subclasses pass to Value readouts.
    /// </summary>
    protected static readonly Color Orange  = Color.FromRgb(0xFF, 0x8A, 0x1F);
    protected static readonly Color Cyan    = Color.FromRgb(0x38, 0xBD, 0xF8);
    protected static readonly Color Green   = Color.FromRgb(0x34, 0xD3, 0x99);
    protected static readonly Color Violet  = Color.FromRgb(0xA7, 0x8B, 0xFA);

    /// <summary>
    /// Declares PcmMain as the only stream for every test page; subclasses inherit it unchanged.
    /// </summary>
    public override StreamId[]? Streams => [StreamId.PcmMain];

    public override async Task OnHiddenAsync()
    {
        // Read before the teardown, so the status message reports only a test that was actually
        // running when the page was left.
        bool wasActive = S.ControlActive;
        // The controls go back to idle before the leave is awaited, so the UI shows no active test
        // while the release is still in progress.
        ResetUi();
        await S.LeavePageAsync(null);
        if (wasActive)
            S.SetStatus(L.T("Oldalváltás: a teszt leállt, a PCM visszakapta a vezérlést."), StatusKind.Info);
    }

    /// <summary>Return the page's controls to their idle state (adapter released).</summary>
    protected virtual void ResetUi() { }

    /// <summary>
    /// Guard called at the start of every test action; on false it has already posted a warning,
    /// and callers simply return.
    /// </summary>
    protected bool RequireConnection()
    {
        // Checked before the connection, so an ongoing drive recording blocks a test even on a
        // connected vehicle.
        if (S.Drive.IsRunning)
        {
            S.SetStatus(L.Choose("Aktív teszt előtt zárd le a menetrögzítést.", "Stop the drive recording before running an active test."), StatusKind.Warn);
            return false;
        }

        if (S.IsConnected) return true;
        S.SetStatus(L.T("Nincs kapcsolat a járművel – előbb csatlakozz (vagy indíts demó módot)."), StatusKind.Warn);
        return false;
    }

    /// <summary>
    /// The style name picks both the Border style resource and the icon colour: "Callout.Warn" maps
    /// to B.Warn, "Callout.Bad" maps to B.Bad, and any other style maps to B.Cyan.
    /// </summary>
    protected Border Callout(string text, string style = "Callout.Warn", string icon = "\uE7BA") // E7BA = Warning
    {
        var row = new DockPanel();
        var ic = new TextBlock
        {
            Text = icon,
            Style = (Style)FindResource("T.Icon"),
            Foreground = (Brush)FindResource(style == "Callout.Warn" ? "B.Warn" : style == "Callout.Bad" ? "B.Bad" : "B.Cyan"),
            Margin = new Thickness(0, 1, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The icon is docked left, and the text added after it fills the remaining width, because
        // it is the DockPanel's last child.
        DockPanel.SetDock(ic, Dock.Left);
        row.Children.Add(ic);
        row.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("T.Body"), Foreground = (Brush)FindResource("B.Text") });
        return new Border { Style = (Style)FindResource(style), Margin = new Thickness(0, 0, 0, 14), Child = row };
    }

    /// <summary>
    /// A null description is skipped, but an empty string still adds an empty text line; content is
    /// stacked in a body 14 units below the header.
    /// </summary>
    protected Border Card(string title, string? description, params UIElement[] content)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("T.H2") });
        if (description is not null)
            panel.Children.Add(new TextBlock { Text = description, Style = (Style)FindResource("T.Body"), FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) });
        var body = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var c in content) body.Children.Add(c);
        panel.Children.Add(body);
        return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14), Child = panel };
    }

    /// <summary>
    /// Wraps an async handler so the button is disabled while its task runs. In the finally block
    /// it is re-enabled unless Enable(b, false) locked it meanwhile. For example, SetAsync locks
    /// _set, so after it returns _set stays disabled.
    /// </summary>
    protected Button Btn(string text, string style, Func<Task> click, double minWidth = 0)
    {
        var b = new Button { Content = text, Style = (Style)FindResource(style), MinWidth = minWidth };
        b.Click += async (_, _) =>
        {
            // Disabled before the await, so a second click cannot start an overlapping call while
            // the first is pending.
            b.IsEnabled = false;
            try { await click(); }
            finally { if (!_lockedButtons.Contains(b)) b.IsEnabled = true; }
        };
        return b;
    }

    /// <summary>Enable/disable a setter button; a disabled one stays disabled after its click completes.</summary>
    protected void Enable(Button b, bool enabled)
    {
        // The lock set is a HashSet, so repeated Enable calls with the same value are harmless.
        // Unlocking must happen here, or Btn's finally would keep the button disabled.
        if (enabled) _lockedButtons.Remove(b);
        else _lockedButtons.Add(b);
        b.IsEnabled = enabled;
    }

    /// <summary>
    /// Puts a 10-unit left gap on each item after the first. This overwrites that item's own left
    /// margin and keeps its other sides. Items that are not FrameworkElements get no gap.
    /// </summary>
    protected static StackPanel Row(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0 && items[i] is FrameworkElement fe) fe.Margin = new Thickness(10, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(items[i]);
        }
        return panel;
    }

    /// <summary>
    /// Readout for the given pid string, with a fixed 14-unit gap below it.
    /// </summary>
    protected Readout Value(string pid, Color accent, string? label = null)
        => new() { Pid = pid, Accent = accent, Label = label, Margin = new Thickness(0, 0, 0, 14) };

    protected TextBlock Note(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("T.Body"),
        FontSize = 12,
        Foreground = (Brush)FindResource("B.Text3"),
        Margin = new Thickness(0, 12, 0, 0),
    };

    // ---- layout (shared by every test page) ---------------------------------

    protected void Compose(UIElement[] top, UIElement[] left, UIElement[] right)
    {
        // Replaces the page Content on each call, so pages build all their controls first and call
        // it once. The order is: guide card from TestGuides.CardFor, the top elements, then the
        // columns.
        var leftCol = new StackPanel();
        foreach (var e in left) leftCol.Children.Add(e);

        var rightCol = new StackPanel();
        foreach (var e in right) rightCol.Children.Add(e);

        var cols = new Grid();
        // The left column takes 1.25 shares and the right column 1 share (at least 240 wide), with
        // a fixed 14-unit gutter between them.
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 240 });
        // leftCol stays in the default column 0; rightCol skips the gutter column 1.
        Grid.SetColumn(rightCol, 2);
        cols.Children.Add(leftCol);
        cols.Children.Add(rightCol);

        var stack = new StackPanel();
        stack.Children.Add(TestGuides.CardFor(this));
        foreach (var e in top) stack.Children.Add(e);
        stack.Children.Add(cols);

        // Vertical scrolling appears only when needed; the 8-unit right padding keeps content away
        // from the scrollbar.
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) };
    }

    /// <summary>
    /// Snapping counts ticks from Minimum. With 600–1500 and a tick of 18.75, the slider has 48
    /// steps: 600, 618.75, … 1500.
    /// </summary>
    protected Slider MakeSlider(double min, double max, double value, double tick) => new()
    {
        Minimum = min, Maximum = max, Value = value, TickFrequency = tick,
        IsSnapToTickEnabled = true, Width = 320,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };

    protected TextBlock BigText(string text) => new()
    {
        Text = text,
        FontFamily = (FontFamily)FindResource("F.Num"),
        FontSize = 30,
        Foreground = (Brush)FindResource("B.Accent2"),
        VerticalAlignment = VerticalAlignment.Center,
    };
}

/// <summary>Idle speed setter – mode 4.</summary>
public sealed class IdlePage : TestPageBase
{
    /// <summary>
    /// Session key passed to both StartControlAsync and StopControlAsync, so start and stop refer
    /// to the same control session.
    /// </summary>
    private const string Key = "idle";

    private readonly Slider _rpm;
    private readonly TextBlock _target;
    private readonly Button _set;
    private readonly Button _normal;

    public IdlePage()
    {
        _rpm = MakeSlider(600, 1500, 600, 18.75);
        _target = BigText("600");
        // The readout shows the truncated integer, so 618.75 displays as "618".
        _rpm.ValueChanged += (_, _) => _target.Text = ((int)_rpm.Value).ToString();

        _set = Btn(L.T("Alapjárat beállítása"), "Btn.Primary", SetAsync);
        _normal = Btn(L.T("Normál alapjárat"), "Btn", NormalAsync);
        // Normal stays locked until a set succeeds; there is nothing to release before that.
        Enable(_normal, false);

        Compose(
            [Callout(L.T("Csak álló járművön, rögzítőfékkel és P/N állásban használd. A PCM a beállított fordulatot tartja, amíg a „Normál alapjárat” gombot meg nem nyomod vagy el nem hagyod az oldalt."))],
            [
                Card(L.T("Kívánt alapjárati fordulatszám"), L.T("600–1500 1/min, 18,75-ös lépésekben (a PCM felbontása)."),
                    Row(_target, new TextBlock { Text = "1/min", Foreground = (Brush)FindResource("B.Text3"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) }),
                    _rpm.Also(s => s.Margin = new Thickness(0, 10, 0, 0)),
                    Row(_set, _normal).Also(r => r.Margin = new Thickness(0, 16, 0, 0)),
                    Note(L.T("A parancsot a program 4 másodpercenként megismétli, különben a PCM magától visszaáll."))),
            ],
            [Value("1-38", Orange), Value("1-37", Cyan)]);
    }

    public override string Subtitle => L.T("Alapjárati fordulatszám vezérlése (mód 4)");

    private async Task SetAsync()
    {
        if (!RequireConnection()) return;
        // The slider value is truncated to int before conversion, so 618.75 is sent as 618. The
        // code is formatted as two uppercase hex digits.
        int code = Mode4.RpmCode((int)_rpm.Value);
        byte[] cmd = Mode4.Frame(Mode4.IdleRpm, $"{code:X2}");
        // On failure the method returns without locking anything, so Btn's finally re-enables _set
        // and the user can retry.
        if (!await S.StartControlAsync(Key, cmd, true, true, null))
            return;
        // _set is locked so Btn's finally leaves it disabled, and the slider is frozen so the
        // displayed value matches the value that was sent.
        Enable(_set, false);
        _rpm.IsEnabled = false;
        Enable(_normal, true);
        S.SetStatus(L.F($"Alapjárat beállítva: {(int)_rpm.Value} 1/min"), StatusKind.Good);
    }

    private async Task NormalAsync()
    {
        // No connection check here, so the release is attempted even if the vehicle has
        // disconnected since the set.
        await S.StopControlAsync(Key, Mode4.Frame(Mode4.Release),
            Aldl.ReturnToNormal(Aldl.Pcm));
        ResetUi();
        S.SetStatus(L.T("Alapjárat visszaállítva normálra."), StatusKind.Info);
    }

    protected override void ResetUi()
    {
        // Goes through Enable so the lock set is cleared as well as IsEnabled.
        Enable(_set, true);
        _rpm.IsEnabled = true;
        Enable(_normal, false);
    }
}

/// <summary>Per-cylinder injector cutoff – mode 4, one cylinder at a time.</summary>
public sealed class InjectorPage : TestPageBase
{
    private const string Key = "injector";

    /// <summary>
    /// Cylinders are numbered 1–8, so 0 can never match a real cylinder in ToggleAsync.
    /// </summary>
    private int _off; // 0 = none
    /// <summary>
    /// Lets ToggleAsync and ResetUi restyle every tile without searching the visual tree.
    /// </summary>
    private readonly Dictionary<int, (Button Btn, Border Card)> _cyl = [];

    public InjectorPage()
    {
        var banks = new StackPanel();
        // The left bank holds the odd cylinders and the right bank the even ones; each bank row is
        // a four-column grid, one tile per cylinder.
        foreach (var (name, cyls) in new[] { (L.T("Bal hengersor (vezető oldal)"), new[] { 1, 3, 5, 7 }),
                                             (L.T("Jobb hengersor (utas oldal)"), new[] { 2, 4, 6, 8 }) })
        {
            // The first bank label has no top gap; the second gets 12 units to separate the banks.
            banks.Children.Add(new TextBlock { Text = name.ToUpperInvariant(), Style = (Style)FindResource("T.Label"), Margin = new Thickness(0, banks.Children.Count == 0 ? 0 : 12, 0, 8) });
            var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
            foreach (var cyl in cyls)
            {
                // Each iteration's cyl is a fresh variable, so every button's lambda toggles its
                // own cylinder.
                var toggle = Btn(L.T("Tiltás"), "Btn", () => ToggleAsync(cyl));
                toggle.Padding = new Thickness(8, 6, 8, 6);

                var face = new StackPanel();
                face.Children.Add(new TextBlock { Text = $"#{cyl}", FontFamily = (FontFamily)FindResource("F.Num"), FontSize = 26, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                face.Children.Add(new TextBlock { Text = L.F($"{cyl}. henger"), FontSize = 11.5, Foreground = (Brush)FindResource("B.Text3"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
                face.Children.Add(toggle);

                var tile = new Border
                {
                    Background = (Brush)FindResource("B.Card2"),
                    BorderBrush = (Brush)FindResource("B.Line"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(10, 10, 10, 12),
                    Margin = new Thickness(0, 0, 10, 0),
                    Child = face,
                };
                row.Children.Add(tile);
                _cyl[cyl] = (toggle, tile);
            }
            banks.Children.Add(row);
        }

        Compose(
            [Callout(L.T("Hengerkiegyenlítési (cylinder balance) teszt: egyszerre egy befecskendezés tiltható. Alapjáraton, meleg motorral végezd. A kikapcsolt henger kiesésekor a PCM több üzemanyaggal tartja a fordulatot – ha egy hengernél ez alig változik, az a henger gyengén dolgozik."))],
            [Card(L.T("Befecskendezések"), L.T("Gyújtási sorrend: 1-8-7-2-6-5-4-3"), banks)],
            [Value("1-38", Orange), Value("1-19", Cyan)]);
    }

    public override string Subtitle => L.T("Befecskendezés tiltása hengerenként");

    private async Task ToggleAsync(int cyl)
    {
        if (!RequireConnection()) return;
        // While a cylinder is cut, only its own button is enabled, so a click on it lands here and
        // restores the injector.
        if (_off == cyl)
        {
            await S.StopControlAsync(Key, Mode4.Frame(Mode4.IdleRelease),
                Aldl.ReturnToNormal(Aldl.Pcm));
            S.SetStatus(L.F($"#{cyl} befecskendezés visszakapcsolva."), StatusKind.Info);
            ResetUi();
            return;
        }

        // The cylinder number is sent as plain decimal text, for example "7", unlike the hex code
        // on the idle page. The exit frame is handed to S at start.
        byte[] cmd = Mode4.Frame(Mode4.InjectorOff, $"{cyl}");
        byte[] exit = Mode4.Frame(Mode4.IdleRelease);
        if (!await S.StartControlAsync(Key, cmd, true, false, exit))
            return;

        _off = cyl;
        // Only the cut cylinder keeps an enabled "back" button with the accent border; the other
        // tiles are locked and dimmed to 0.55 opacity.
        foreach (var (c, (btn, card)) in _cyl)
        {
            bool off = c == cyl;
            Enable(btn, off);
            btn.Content = off ? L.T("Vissza") : L.T("Tiltás");
            btn.Style = (Style)FindResource(off ? "Btn.Primary" : "Btn");
            card.BorderBrush = (Brush)FindResource(off ? "B.Accent" : "B.Line");
            card.Opacity = off ? 1 : 0.55;
        }
        S.SetStatus(L.F($"#{cyl} befecskendezés KIKAPCSOLVA"), StatusKind.Warn);
    }

    protected override void ResetUi()
    {
        // Clearing _off means the next click on any cylinder starts a new cut instead of stopping
        // one.
        _off = 0;
        foreach (var (_, (btn, card)) in _cyl)
        {
            Enable(btn, true);
            btn.Content = L.T("Tiltás");
            btn.Style = (Style)FindResource("Btn");
            card.BorderBrush = (Brush)FindResource("B.Line");
            card.Opacity = 1;
        }
    }
}
