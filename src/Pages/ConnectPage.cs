/*
 * Builds a connection screen in code and keeps its controls in step with the shared link state,
 * the license status and the saved settings. The radio buttons and port list write straight back
 * to the settings, except while the constructor first fills them in. The connect and demo buttons
 * hand off to the shared connect routine, which reports progress into the log panel. The interface
 * test opens the selected port on a worker thread and runs three echo checks. All feedback goes
 * through a single log-appending helper that marks each line as success, failure or neutral.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

/// <summary>
/// Connection page: serial port, baud rate, interface type and (loop-back) connecting.
/// The flow itself is step-by-step – connecting and starting the dashboard happen
/// on the user's request, each with a visible progress log.
/// </summary>
public sealed class ConnectPage : PageBase
{
    private readonly ComboBox _port;
    private readonly RadioButton _b8192;
    private readonly RadioButton _b8228;
    private readonly RadioButton _echo;
    private readonly RadioButton _noEcho;
    private readonly Button _connect;
    private readonly Button _demo;
    private readonly Button _disconnect;
    private readonly Button _loop;
    private readonly StackPanel _log;
    /// <summary>
    /// Set while the constructor fills in the controls, so that the Checked and SelectionChanged
    /// events raised by that filling do not save the settings again.
    /// </summary>
    private bool _loading;

    public ConnectPage()
    {
        _port = new ComboBox { Width = 170 };

        _b8192 = new RadioButton { Content = L.T("8192 baud (alapértelmezett)"), GroupName = "baud" };
        _b8228 = new RadioButton { Content = L.T("8228 baud (régi 16550 UART-hoz)"), GroupName = "baud", Margin = new Thickness(0, 6, 0, 0) };

        _echo = new RadioButton { Content = L.T("Visszhangos (echo) – a legtöbb egyszerű ALDL kábel"), GroupName = "echo" };
        _noEcho = new RadioButton { Content = L.T("Nem visszhangos"), GroupName = "echo", Margin = new Thickness(0, 6, 0, 0) };

        _log = new StackPanel();

        var refresh = new Button { Content = "\uE72C", Style = (Style)FindResource("Btn.Icon"), Margin = new Thickness(8, 0, 0, 0), ToolTip = L.T("Portok frissítése") };
        refresh.Click += (_, _) => LoadPorts();

        _connect = new Button { Content = L.T("Kapcsolódás a járműhöz"), Style = (Style)FindResource("Btn.Primary") };
        _demo = new Button { Content = L.T("Demó mód"), Style = (Style)FindResource("Btn"), Margin = new Thickness(10, 0, 0, 0) };
        _disconnect = new Button { Content = L.T("Bontás"), Style = (Style)FindResource("Btn"), Margin = new Thickness(10, 0, 0, 0) };
        _loop = new Button { Content = L.T("Interfész-teszt"), Style = (Style)FindResource("Btn") };

        _connect.Click += async (_, _) => await ConnectAsync(demo: false);
        _demo.Click += async (_, _) => await ConnectAsync(demo: true);
        _disconnect.Click += async (_, _) => { await S.DisconnectAsync(); Step(L.T("Kapcsolat bontva."), true); };
        _loop.Click += async (_, _) => await LoopbackAsync();

        // Checked fires only on the button that becomes checked, but SaveSettings reads both
        // buttons of each group, so this is enough to record every change.
        foreach (var r in new[] { _b8192, _b8228, _echo, _noEcho })
        {
            r.Foreground = (Brush)FindResource("B.Text");
            r.Checked += (_, _) => SaveSettings();
        }
        _port.SelectionChanged += (_, _) => SaveSettings();

        // ----- left column: connection settings
        var portRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        portRow.Children.Add(_port);
        portRow.Children.Add(refresh);

        var left = Card(L.T("Interfész"),
            Field(L.T("SOROS PORT"), portRow),
            Field(L.T("SEBESSÉG"), Stack(_b8192, _b8228)),
            Field(L.T("INTERFÉSZ TÍPUSA"), Stack(_echo, _noEcho)),
            Buttons(_connect, _demo, _disconnect).Also(b => b.Margin = new Thickness(0, 18, 0, 0)));

        // ----- loop-back test
        var loopText = Text(L.T("Az ALDL kábelt a számítógéphez csatlakoztatva, de az autóról LEVÁLASZTVA futtasd. A visszhangos kábel minden elküldött bájtot visszaad – a teszt ezt ellenőrzi háromféle DTR/RTS beállítással."));
        var loopCard = Card(L.T("Interfész-teszt"), loopText, Buttons(_loop).Also(b => b.Margin = new Thickness(0, 12, 0, 0)));

        // ----- how-to-connect
        var steps = Text(
            L.T("1.  Csatlakoztasd a 8192 baud-os ALDL interfészt a számítógéphez, és válaszd ki a portját.\n") +
            L.T("2.  Ellenőrizd a kábelt az interfész-teszttel (autóról leválasztva).\n") +
            L.T("3.  Dugd be az ALDL csatlakozóba, gyújtás BE (vagy indítsd a motort).\n") +
            L.T("4.  Kattints a „Kapcsolódás a járműhöz” gombra."));
        var howCard = Card(L.T("Lépések"), steps);

        // ----- progress log
        var logCard = new Border { Style = (Style)FindResource("Card") };
        logCard.Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = L.T("Folyamat"), Style = (Style)FindResource("T.H2"), Margin = new Thickness(0, 0, 0, 10) },
                _log,
            },
        };

        // The left column (activation button, interface card, test card) stays in grid column 0;
        // the log and steps cards go in column 2.
        var leftColumn = Stack(left, loopCard);
        var activate = new Button { Content = L.Choose("Licenc / Aktiválás…", "License / Activation…"), Style = (Style)FindResource("Btn"), Margin = new Thickness(0, 0, 0, 12) };
        activate.Click += (_, _) => ((MainWindow)Application.Current.MainWindow).Navigate("license");
        // Inserted at index 0 so the activation button sits above the interface card.
        leftColumn.Children.Insert(0, activate);
        var column = Stack(logCard, howCard);

        var grid = new Grid();
        // Left column takes 1.1 star against 1 star for the right, with a fixed 14-pixel gap
        // column between them.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(column, 2);
        grid.Children.Add(leftColumn);
        grid.Children.Add(column);

        Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) };

        // Each group gets one checked and one unchecked button from a single bool, so exactly one
        // choice per group starts selected.
        _loading = true;
        _b8192.IsChecked = S.Settings.Baud8192;
        _b8228.IsChecked = !S.Settings.Baud8192;
        _echo.IsChecked = S.Settings.EchoingInterface;
        _noEcho.IsChecked = !S.Settings.EchoingInterface;
        LoadPorts();
        _loading = false;

        S.PropertyChanged += OnState;
        // BeginInvoke queues UpdateButtons on this page's dispatcher thread rather than running it
        // inside the license event.
        BelbeVio.Core.LicenseManager.Current.Changed += () => Dispatcher.BeginInvoke(UpdateButtons);
        UpdateButtons();

        Step(L.T("Válaszd ki a portot, majd kapcsolódj. Kábel nélkül a Demó mód kipróbálható."));
    }

    public override string Subtitle => L.T("ALDL interfész és kapcsolat a PCM-mel");

    private void OnState(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to the link state affect button enablement; other property notifications
        // are ignored.
        if (e.PropertyName == "State")
            UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Connecting counts as busy, so nothing else can start until it finishes. Connect and the
        // interface test also require an activated license, while demo mode does not. Disconnect
        // depends only on being connected.
        var busy = S.State == LinkState.Connecting;
        _connect.IsEnabled = !busy && !S.IsConnected && BelbeVio.Core.LicenseManager.Current.IsActivated;
        _demo.IsEnabled = !busy && !S.IsConnected;
        _disconnect.IsEnabled = S.IsConnected;
        _loop.IsEnabled = !busy && !S.IsConnected && BelbeVio.Core.LicenseManager.Current.IsActivated;
        // The port and option controls are locked while connected or connecting, so the settings
        // cannot change under an open link.
        _port.IsEnabled = _b8192.IsEnabled = _b8228.IsEnabled = _echo.IsEnabled = _noEcho.IsEnabled = !S.IsConnected && !busy;
    }

    private void LoadPorts()
    {
        var ports = SerialAldlPort.Available();
        _port.ItemsSource = ports;
        // Keeps the saved port if it is still listed; otherwise it falls back to the first port,
        // or to no selection when the list is empty.
        _port.SelectedItem = ports.Contains(S.Settings.PortName) ? S.Settings.PortName : ports.FirstOrDefault();
        if (ports.Length == 0)
            Step(L.T("Nem található soros (COM) port. Csatlakoztasd az USB-s interfészt, majd frissíts."), false);
    }

    /// <summary>
    /// While _loading is set, this returns without writing anything.
    /// </summary>
    private void SaveSettings()
    {
        if (_loading)
            return;
        // With no port selected, the saved port name is left as it was rather than cleared.
        if (_port.SelectedItem is string port)
            S.Settings.PortName = port;
        S.Settings.Baud8192 = _b8192.IsChecked == true;
        S.Settings.EchoingInterface = _echo.IsChecked == true;
        S.Settings.Save();
    }

    // ------------------------------------------------------------------ actions

    private async Task ConnectAsync(bool demo)
    {
        // Demo mode needs no port, so only a real connection is refused when nothing is selected.
        if (!demo && _port.SelectedItem is not string)
        {
            Step(L.T("Nincs kiválasztott soros port."), false);
            return;
        }
        SaveSettings();
        // The log is cleared after saving, so each attempt shows only its own progress. The
        // callback passes every progress line from the connect routine into Step.
        _log.Children.Clear();
        var ok = await S.ConnectAsync(demo, (t, good) => Step(t, good));
        // Navigation to the dashboard happens only on success and only when the page is hosted in
        // a MainWindow.
        if (ok && Window.GetWindow(this) is MainWindow main)
            main.Navigate("dashboard");
    }

    /// <summary>
    /// Loop-back test: sends bytes with three DTR/RTS combinations and checks
    /// whether the interface echoes them back.
    /// </summary>
    private async Task LoopbackAsync()
    {
        if (_port.SelectedItem is not string port)
        {
            Step(L.T("Nincs kiválasztott soros port."), false);
            return;
        }
        SaveSettings();
        _log.Children.Clear();
        // The test button is disabled by hand for the run and re-enabled at the end.
        _loop.IsEnabled = false;
        Step(L.F($"Interfész-teszt: {port}, {S.Settings.BaudRate} baud"));

        // The serial work runs on a thread-pool thread so the window stays responsive. Results are
        // gathered into a list and logged after the await, back on the UI thread.
        var results = await Task.Run(() =>
        {
            var list = new List<(string Text, bool Ok)>();
            try
            {
                // The port is disposed when the block ends, whether the tests succeed or throw.
                using var p = new SerialAldlPort(port, S.Settings.BaudRate);
                var bus = new AldlBus(p, true);
                // The three checks use DTR/RTS set to on/off, off/on and on/on, in that order.
                list.Add(("1. teszt (DTR be, RTS ki)", bus.LoopbackTest(true, false)));
                list.Add(("2. teszt (DTR ki, RTS be)", bus.LoopbackTest(false, true)));
                list.Add(("3. teszt (DTR be, RTS be)", bus.LoopbackTest(true, true)));
            }
            catch (System.Exception e)
            {
                // An exception while opening the port leaves this as the only entry, so the
                // summary below is skipped.
                list.Add((L.F($"A port nem nyitható meg: {e.Message}"), false));
            }
            return list;
        });

        foreach (var (text, ok) in results)
            Step(text + (ok ? L.T(" – sikeres") : L.T(" – sikertelen")), ok);

        // A count of three is the normal case where all three tests ran. The summary reports the
        // cable as echoing if any single test passed.
        if (results.Count == 3)
        {
            var any = results.Any(r => r.Ok);
            Step(any
                ? L.T("Az interfész visszhangos, működik. (Ha csak egy teszt sikeres, az a kábel tápellátási módja.)")
                : L.T("Egyik teszt sem sikerült: ellenőrizd a portot és a kábelt, vagy a kábel nem visszhangos típus."), any);
        }
        _loop.IsEnabled = true;
    }

    // ------------------------------------------------------------------ UI helpers

    private void Step(string text, bool? ok = null)
    {
        // ok picks the icon and brush: true gives the success pair, false the failure pair, and
        // null a neutral one for plain progress messages.
        var icon = new TextBlock
        {
            Text = ok == true ? "\uE73E" : ok == false ? "\uE711" : "\uE946",
            Style = (Style)FindResource("T.Icon"),
            FontSize = 13,
            Foreground = (Brush)FindResource(ok == true ? "B.Good" : ok == false ? "B.Bad" : "B.Text3"),
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The icon is docked left and the text fills the rest, so long messages wrap beside the
        // icon.
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("B.Text2") });
        _log.Children.Add(row);
    }

    /// <summary>
    /// Puts a heading above the given elements inside a styled card, with a bottom margin that
    /// separates cards stacked in a column.
    /// </summary>
    private Border Card(string title, params UIElement[] content)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("T.H2"), Margin = new Thickness(0, 0, 0, 12) });
        foreach (var c in content)
            panel.Children.Add(c);
        var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14) };
        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Stacks a small label above one control, used for each setting group in the interface card.
    /// </summary>
    private StackPanel Field(string label, UIElement content)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("T.Label"), Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(content);
        return panel;
    }

    private TextBlock Text(string t) => new() { Text = t, Style = (Style)FindResource("T.Body") };

    private static StackPanel Stack(params UIElement[] items)
    {
        var s = new StackPanel();
        foreach (var i in items)
            s.Children.Add(i);
        return s;
    }

    /// <summary>
    /// A WrapPanel lets a row of buttons move onto a new line when the column is too narrow.
    /// </summary>
    private static WrapPanel Buttons(params UIElement[] items)
    {
        var w = new WrapPanel();
        foreach (var i in items)
            w.Children.Add(i);
        return w;
    }
}
