/*
 * Builds the main application window: a grouped navigation list on the left, a content host that
 * shows one cached page at a time, and a status bar that mirrors the shared AppState. Changing the
 * selection hides the current page, creates or reuses the target page, and passes its streams to
 * the state before showing it. Any AppState property change or license change redraws the status
 * bar. Optional directory properties switch the window into scripted runs: screenshot capture,
 * startup checks or a recording feature check. Each run writes PNG files and OK/FAIL text lines,
 * then closes the window, which first shuts the state down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeVio.Core;
using BelbeVio.Pages;
using BelbeVio.State;
using LicenseManager = BelbeVio.Core.LicenseManager;

namespace BelbeVio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Navigation layout in display order: each tuple becomes one disabled header row followed
        /// by its entries. Keys must be unique, because BuildNav stores items by key and a repeated
        /// key would replace the earlier item. Pages are created only through the factory
        /// delegates, on first visit.
        /// </summary>
        private static readonly (string Header, NavEntry[] Items)[] Menu =
        {
            (L.T("ÉLŐ ADATOK"), new[]
            {
                new NavEntry("dashboard", L.T("Műszerfal"), "\uEC4A", () => new DashboardPage()),
                new NavEntry("data", L.T("Adatlista"), "\uE8FD", () => new DataListPage()),
                new NavEntry("flags", L.T("Állapotjelzők"), "\uE7C1", () => new FlagsPage()),
            }),
            (L.T("DIAGNOSZTIKA"), new[]
            {
                new NavEntry("dtc", L.T("Hibakódok"), "\uE7BA", () => new DtcPage()),
                new NavEntry("drive", L.T("Irányított menetrögzítés"), "\uE781", () => new DrivePage()),
                new NavEntry("snapshots", L.T("Pillanatképek"), "\uE722", () => new SnapshotsPage()),
                new NavEntry("dump", L.T("Memória-kiolvasás"), "\uE943", () => new MemoryDumpPage()),
            }),
            (L.T("AKTÍV TESZTEK"), new[]
            {
                new NavEntry("idle", L.T("Alapjárat"), "\uE916", () => new IdlePage()),
                new NavEntry("injectors", L.T("Befecskendezők"), "\uE9D9", () => new InjectorPage()),
                new NavEntry("egr", "EGR", "\uE9F3", () => new EgrPage()),
                new NavEntry("wastegate", L.T("Turbó wastegate"), "\uE945", () => new WastegatePage()),
                new NavEntry("glow", L.T("Izzítás"), "\uE706", () => new GlowPage()),
                new NavEntry("shutoff", L.T("Leállító mágnesszelep"), "\uE7E8", () => new ShutoffPage()),
                new NavEntry("lamps", L.T("Visszajelző lámpák"), "\uEA80", () => new LampsPage()),
                new NavEntry("tdc", L.T("TDC / időzítés"), "\uE823", () => new TdcPage()),
                new NavEntry("trans", L.T("Automata váltó"), "\uE8AB", () => new TransPage()),
            }),
            (L.T("RENDSZER"), new[]
            {
                new NavEntry("license", L.Choose("Licenc / Aktiválás", "License / Activation"), "\uE72E", () => new LicensePage()),
                new NavEntry("connect", L.T("Kapcsolat"), "\uE88E", () => new ConnectPage()),
                new NavEntry("comm", L.T("Kommunikációs napló"), "\uE81C", () => new CommLogPage()),
                new NavEntry("settings", L.T("Beállítások"), "\uE713", () => new SettingsPage()),
            }),
        };

        /// <summary>
        /// Shorthand for the shared AppState instance used throughout the window.
        /// </summary>
        private static AppState S => AppState.I;
        /// <summary>
        /// Page cache by navigation key, so each page is built at most once and keeps its state
        /// between visits.
        /// </summary>
        private readonly Dictionary<string, PageBase> _pages = new();
        private readonly Dictionary<string, ListBoxItem> _navItems = new();
        /// <summary>
        /// Page now in the host; it gets OnHiddenAsync before any switch, restart or close.
        /// </summary>
        private PageBase? _current;
        /// <summary>
        /// Set while a page switch is in progress; it blocks re-entrant switches and language
        /// restarts.
        /// </summary>
        private bool _switching;
        /// <summary>
        /// Set once shutdown has finished, so the next Close call is not cancelled again.
        /// </summary>
        private bool _closingDone;

        public string? ScreenshotDir { get; set; }
        public bool StartInDemo { get; set; }
        public string[]? ScreenshotPages { get; set; }
        public string? FeatureCheckDir { get; set; }
        public string? StartupCheckDir { get; set; }

        public MainWindow()
        {
            // Chrome is drawn once here and then redrawn on every AppState or license change; the
            // license handler queues the redraw on the window's dispatcher.
            InitializeComponent();
            Root.Background = (Brush)FindResource("B.Bg0");
            var version = typeof(MainWindow).Assembly.GetName().Version;
            VersionText.Text = $"GM ALDL diag. PRO {version?.Major}.{version?.Minor}.{version?.Build}";
            BuildNav();
            S.PropertyChanged += OnStateChanged;
            LicenseManager.Current.Changed += () => Dispatcher.BeginInvoke(RefreshChrome);
            RefreshChrome();
            Loaded += OnLoaded;
            PreviewKeyDown += OnKey;
        }

        private void BuildNav()
        {
            foreach (var (header, entries) in Menu)
            {
                // Header row: disabled and not focusable, so it cannot be selected. The first
                // header gets a 4 top margin and later ones 12 to separate groups.
                Nav.Items.Add(new ListBoxItem
                {
                    IsEnabled = false, Focusable = false,
                    Content = new TextBlock { Text = header, Style = (Style)FindResource("T.Label"),
                        Margin = new Thickness(0, Nav.Items.Count == 0 ? 4 : 12, 0, 4) },
                });
                foreach (var e in entries)
                {
                    var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
                    row.Children.Add(new TextBlock { Text = e.Icon, Style = (Style)FindResource("T.Icon"), FontSize = 15, Width = 22, VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(new TextBlock { Text = e.Title, Margin = new Thickness(10, 0, 0, 0), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                    // Tag carries the NavEntry that Nav_SelectionChanged reads back to find the
                    // key and factory.
                    var item = new ListBoxItem { Content = row, Tag = e };
                    _navItems[e.Key] = item;
                    Nav.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Saves the chosen language, shuts the state down, starts a new instance of the same
        /// executable and closes this one. It does nothing while a page switch or shutdown is under
        /// way.
        /// </summary>
        public async Task RestartForLanguageAsync(string language)
        {
            // Language is resolved when pages/resources are created. A running recorder
            // therefore blocks the restart so it cannot split one session into two.
            if (S.Drive.IsRunning || _closingDone || _switching) return;
            // Any value other than "en" is stored as "hu".
            S.Settings.Language = language == "en" ? "en" : "hu";
            S.Settings.Save();
            if (_current is not null) await _current.OnHiddenAsync();
            await S.ShutdownAsync();
            // Set before Close so OnClosing skips the second shutdown it would otherwise run.
            _closingDone = true;
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
            Close();
        }

        /// <summary>
        /// Selecting the item raises Nav_SelectionChanged, which does the real work; an unknown key
        /// throws KeyNotFoundException from the dictionary.
        /// </summary>
        public void Navigate(string key) => Nav.SelectedItem = _navItems[key];

        private async void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Header rows and a cleared selection carry no NavEntry and are ignored.
            if (Nav.SelectedItem is not ListBoxItem { Tag: NavEntry entry }) return;
            // A selection made while an earlier switch is still awaiting OnHiddenAsync is dropped
            // here; the check after the finally block catches up with it.
            if (_switching) return;
            _switching = true;
            try
            {
                if (_current is not null) await _current.OnHiddenAsync();
                if (!_pages.TryGetValue(entry.Key, out var page)) _pages[entry.Key] = page = entry.Create();
                _current = page;
                Host.Content = page;
                // Uses the page's own title when it is non-empty, otherwise the menu title.
                PageTitle.Text = page.Title.Length > 0 ? page.Title : entry.Title;
                PageSub.Text = page.Subtitle;
                PageSub.Visibility = page.Subtitle.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Streams are handed to the state before OnShown, so the page starts with the
                // polling it declared.
                S.SetPageStreams(page.Streams);
                page.OnShown();
            }
            finally { _switching = false; }
            // If the selection moved during the awaited switch, the switch runs again for the
            // latest item. For example, clicking "data" and then "flags" quickly shows "flags"
            // after "data" finishes loading.
            if (Nav.SelectedItem is ListBoxItem current && current.Tag is NavEntry latest && latest.Key != entry.Key)
                Nav_SelectionChanged(sender, e);
        }

        /// <summary>
        /// Startup order: a feature check replaces everything else; otherwise the window opens on
        /// dashboard or connect, then may connect in demo mode, then runs any screenshot or startup
        /// check.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (FeatureCheckDir is not null) { await RunFeatureCheckAsync(FeatureCheckDir); return; }
            Navigate(S.IsConnected ? "dashboard" : "connect");
            if (StartInDemo || ScreenshotDir is not null)
            {
                await S.ConnectAsync(demo: true);
                Navigate("dashboard");
            }
            else if (!LicenseManager.Current.IsActivated)
            {
                await S.ConnectAsync(demo: true);
                Navigate("license");
            }
            if (ScreenshotDir is not null) await CaptureAllAsync(ScreenshotDir);
            if (StartupCheckDir is not null)
            {
                Directory.CreateDirectory(StartupCheckDir);
                // Short wait so the window renders before the checks and the screenshot.
                await Task.Delay(300);
                var checks = new List<string>();
                // Each check adds one line, "OK name" or "FAIL name", to the results file.
                void check(string name, bool valid) => checks.Add((valid ? "OK " : "FAIL ") + name);
                check("default startup uses English in the current clean test profile", L.English);
                check("product name", Title.StartsWith("GM ALDL diag. PRO", StringComparison.Ordinal));
                if (!LicenseManager.Current.IsActivated)
                {
                    check("unlicensed startup is simulated demo", S.IsDemo);
                    check("unlicensed startup opens activation", _current is LicensePage);
                    check("unlicensed window title identifies demo", Title.EndsWith("DEMO", StringComparison.Ordinal));
                }
                Save(Path.Combine(StartupCheckDir, "startup.png"));
                File.WriteAllLines(Path.Combine(StartupCheckDir, "startup-results.txt"), checks);
                Close();
            }
        }

        /// <summary>
        /// Scripted end-to-end test of drive recording against the demo connection. Fixed delays
        /// give the simulator and recorder time to move forward, and each assertion adds an OK or
        /// FAIL line. Snapshots go into the given directory.
        /// </summary>
        private async Task RunFeatureCheckAsync(string directory)
        {
            Directory.CreateDirectory(directory);
            S.Settings.SnapshotDir = Path.GetFullPath(directory);
            var lines = new List<string>();
            void check(string name, bool passed) => lines.Add((passed ? "OK " : "FAIL ") + name);
            try
            {
                bool connected = await S.ConnectAsync(demo: true); check("demo connection", connected);
                Navigate("drive"); await Task.Delay(1200);
                S.Drive.Speak = false;
                check("recording starts", S.Drive.Start());
                // The recorder is captured now because later checks read its files after Stop and
                // after a second session starts.
                var recording = S.Drive.Recorder;
                await Task.Delay(1200);
                // Index 0 after 1.2 s means the first stage has not advanced while the engine is
                // running.
                check("KOEO cannot pass with running engine", S.Drive.Index == 0);
                // End-to-end lock check through a real output control:
                bool started = await S.StartControlAsync("audit", Mode4.Frame(Mode4.MilOn), restartAfter: true, monitorActive: true);
                check("actuator request blocked while recording", !started);
                Navigate("dump"); await Task.Delay(150);
                // The click result is kept so the later check can require both that the button was
                // found and that the raw log lacks the dump request bytes.
                bool dumpClicked = ClickButton(L.T("Kiolvasás indítása"));
                await Task.Delay(100);
                Navigate("dashboard"); await Task.Delay(300);
                check("recording survives page navigation", S.Drive.IsRunning);
                // Pause toggles: the first call pauses, the second resumes, which the two checks
                // expect.
                S.Drive.Pause(); check("pause is tracked", S.Drive.Paused);
                S.Drive.Pause(); check("resume is tracked", !S.Drive.Paused);
                S.Drive.Skip("simulator starts with engine already running");
                // After skipping one stage, the index is expected to reach 2 by itself within 4
                // seconds.
                await Task.Delay(4000); check("engine-start stage advances automatically", S.Drive.Index == 2);
                S.Drive.Skip("cold simulator; warmup intentionally skipped");
                S.Drive.Note("integration note: árvíztűrő ; quoted \"value\"");
                Navigate("drive"); await Task.Delay(300);
                Save(Path.Combine(directory, "recording-running.png"));
                S.Drive.Stop("integration_complete");
                var zip = Path.Combine(Path.GetFullPath(directory), "drive-test.zip");
                recording.Export(zip);
                check("recording produces data", recording.Rows > 20);
                var csv = File.ReadAllText(Path.Combine(recording.DirectoryPath, "data.csv"));
                // A stream counts as recorded when its name appears between semicolons somewhere
                // in data.csv.
                check("all four streams recorded", new[] { ";PcmMain;", ";PcmAux;", ";Tcm;", ";Dtc;" }.All(csv.Contains));
                check("ZIP exported", File.Exists(zip));
                var raw = File.ReadAllText(Path.Combine(recording.DirectoryPath, "aldl.jsonl"));
                // The raw log is searched for literal byte-sequence text; the dump check also
                // requires dumpClicked, so it fails if the button was never found.
                check("memory dump blocked while recording", dumpClicked && !raw.Contains("F4 58 02"));
                check("no mode 4 sent during passive recording", !raw.Contains("F4 64 04") && !raw.Contains("F5 64 04"));
                var events = File.ReadAllText(Path.Combine(recording.DirectoryPath, "events.jsonl"));
                check("notes, pauses and skips are retained", events.Contains("skipped") && events.Contains("pause") && events.Contains("note"));
                Save(Path.Combine(directory, "recording-export-ready.png"));
                Navigate("tdc"); await Task.Delay(200);
                // The guide is expanded only if the page's visual structure matches this exact
                // chain; if not, the screenshot is taken with it collapsed.
                if (_current is TestPageBase tp && tp.Content is ScrollViewer sv && sv.Content is StackPanel panel &&
                    panel.Children[0] is Border guideFrame && guideFrame.Child is Expander guide)
                    guide.IsExpanded = true;
                Save(Path.Combine(directory, "test-guide-expanded.png"));

                Navigate("drive"); await Task.Delay(200);
                check("a second session can start", S.Drive.Start());
                await Task.Delay(500);
                await S.DisconnectAsync();
                // Disconnecting must both stop the running second session and close its recorder.
                check("disconnect saves and closes session", !S.Drive.IsRunning && S.Drive.Recorder.IsClosed);
            }
            catch (Exception ex) { lines.Add("FAIL exception: " + ex); }
            File.WriteAllLines(Path.Combine(directory, "integration-results.txt"), lines);
            Close();
        }

        private void OnStateChanged(object? sender, PropertyChangedEventArgs e) => RefreshChrome();

        /// <summary>
        /// Redraws every status-bar element from the current AppState and license. It is cheap
        /// enough to run on each property change.
        /// </summary>
        private void RefreshChrome()
        {
            // The " · DEMO" suffix is what the startup check's EndsWith("DEMO") test relies on.
            Title = "GM ALDL diag. PRO" + (LicenseManager.Current.IsActivated ? "" : " · DEMO");
            Brush good = (Brush)FindResource("B.Good"), warn = (Brush)FindResource("B.Warn"),
                  bad = (Brush)FindResource("B.Bad"), faint = (Brush)FindResource("B.Text3");
            LinkTitle.Text = S.State switch
            {
                LinkState.Online => L.T("Kapcsolódva"), LinkState.Demo => L.T("Demó mód"),
                LinkState.Connecting => L.T("Kapcsolódás…"), _ => L.T("Nincs kapcsolat"),
            };
            LinkSub.Text = S.State == LinkState.Online ? S.LinkText
                         : S.State == LinkState.Demo ? L.T("Szimulált PCM") : L.T("Kattints a csatlakozáshoz");
            // An online link with trouble shows the warning brush instead of the good one.
            LinkDot.Fill = S.State switch
            {
                LinkState.Online => S.LinkTrouble ? warn : good,
                LinkState.Demo => (Brush)FindResource("B.Cyan"),
                LinkState.Connecting => warn, _ => faint,
            };
            QuickConnect.Content = S.IsConnected ? "\uE711" : "\uE8CE";
            QuickConnect.ToolTip = S.IsConnected ? L.T("Kapcsolat bontása") : L.T("Kapcsolódás");
            // Empty unless connected with a positive rate; the rate is shown to one decimal, for
            // example 12.34 becomes 12.3.
            RateText.Text = S.IsConnected && S.Rate > 0 ? L.F($"{S.Rate:0.0} keret/s") : "";
            UnitMetric.IsChecked = S.Metric; UnitUs.IsChecked = !S.Metric;
            ActivePill.Visibility = S.ControlActive ? Visibility.Visible : Visibility.Collapsed;
            RecText.Text = S.IsLogging ? L.F($"Rögzítés · {S.LogInfo}") : L.T("Napló");
            RecDot.Fill = S.IsLogging ? bad : (Brush)FindResource("B.Text2");
            RecBtn.BorderBrush = S.IsLogging ? bad : (Brush)FindResource("B.Line");
            StatusText.Text = S.Status;
            StatusDot.Fill = S.StatusKind switch { StatusKind.Good => good, StatusKind.Warn => warn, StatusKind.Bad => bad, _ => faint };
        }

        private async void QuickConnect_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: disconnects when connected, otherwise only opens the connect page.
            if (S.IsConnected) await S.DisconnectAsync();
            else Navigate("connect");
        }

        private void Units_Click(object sender, RoutedEventArgs e)
        {
            // A button tagged "m" selects metric units; any other tag selects US units.
            S.Metric = (string)((FrameworkElement)sender).Tag == "m";
            // Redrawn directly so both toggle buttons show the new choice at once.
            RefreshChrome();
        }

        private void Snapshot_Click(object sender, RoutedEventArgs e) => S.TakeSnapshot();
        private void Record_Click(object sender, RoutedEventArgs e) => S.ToggleLogging();

        private void OnKey(object sender, KeyEventArgs e)
        {
            // F5 and F6 match the snapshot and record buttons and are marked handled so they do
            // not reach the focused control.
            if (e.Key == Key.F5) { S.TakeSnapshot(); e.Handled = true; }
            else if (e.Key == Key.F6) { S.ToggleLogging(); e.Handled = true; }
        }

        /// <summary>
        /// The first close is cancelled before any await, because the event has already returned
        /// when the async part resumes. After the page is hidden and the state shut down, Close
        /// runs again and this time passes through.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_closingDone) return;
            e.Cancel = true;
            if (_current is not null) await _current.OnHiddenAsync();
            await S.ShutdownAsync();
            _closingDone = true;
            Close();
        }

        /// <summary>
        /// Captures every selected page at two window sizes, for example "1000x640_dtc.png".
        /// ScreenshotPages null means all pages.
        /// </summary>
        private async Task CaptureAllAsync(string dir)
        {
            Directory.CreateDirectory(dir);
            S.Settings.SnapshotDir = Path.Combine(dir, "mentesek");
            foreach (var (w, h) in new[] { (1320, 840), (1000, 640) })
            {
                Width = w; Height = h;
                foreach (var key in _navItems.Keys.Where(k => ScreenshotPages is null || ScreenshotPages.Contains(k)))
                {
                    // A snapshot is taken before navigating so it already exists when the
                    // snapshots page is captured.
                    if (key == "snapshots") S.TakeSnapshot();
                    Navigate(key);
                    // The three live-data pages get 6 s, other pages 1.5 s.
                    await Task.Delay(key is "dashboard" or "data" or "flags" ? 6000 : 1500);
                    if (key == "dtc" && _current is DtcPage dtc) { await dtc.ReadAsync(); await Task.Delay(800); }
                    // On the idle and injector pages, a test button is clicked when found and
                    // given 3 s before capture.
                    if (key == "idle" && ClickButton(L.T("Alapjárat beállítása"))) await Task.Delay(3000);
                    if (key == "injectors" && ClickButton(L.T("Tiltás"))) await Task.Delay(3000);
                    Save(Path.Combine(dir, $"{w}x{h}_{key}.png"));
                }
            }
            Close();
        }

        /// <summary>
        /// Clicks the first enabled button in the host whose Content is exactly this string. It
        /// returns whether such a button was found, not whether its handler succeeded.
        /// </summary>
        private bool ClickButton(string content)
        {
            var b = FindButtons(Host).FirstOrDefault(x => x.Content as string == content && x.IsEnabled);
            b?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            return b is not null;
        }

        /// <summary>
        /// Depth-first walk of the visual tree that yields buttons in tree order, including buttons
        /// nested inside other buttons.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Button> FindButtons(DependencyObject root)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is Button b) yield return b;
                foreach (var nested in FindButtons(child)) yield return nested;
            }
        }

        /// <summary>
        /// Renders Root to a PNG at device pixels: a 1320-wide layout at 1.5 scale gives a
        /// 1980-pixel image. UpdateLayout first makes the sizes match the latest changes.
        /// </summary>
        private void Save(string path)
        {
            UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(this);
            var bmp = new RenderTargetBitmap((int)(Root.ActualWidth * dpi.DpiScaleX), (int)(Root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(Root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(path);
            enc.Save(fs);
        }

        /// <summary>
        /// Menu entry: lookup key, display title, icon glyph and factory for the page.
        /// </summary>
        private sealed record NavEntry(string Key, string Title, string Icon, Func<PageBase> Create);
    }
}
