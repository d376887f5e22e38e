using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

/// <summary>
/// Irányított menetrögzítés: a szakaszok listája, az aktuális szakasz teendője és feltétele,
/// vezérlőgombok, valamint a rögzítés mappája és ZIP-exportja. Minden állapot az
/// AppState.I.Drive-ban él; ez az oldal csak mutatja és parancsot ad.
/// </summary>
public sealed class DrivePage : PageBase
{
    /// <summary>
    /// Every piece of state lives in the shared session, so a rebuilt page shows the same run.
    /// </summary>
    private static DriveSession D => S.Drive;
    /// <summary>
    /// Half-second refresh while the page is shown, so the held-time counter and progress bar move
    /// between property changes.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly TextBlock[] _steps;
    private readonly TextBlock _title, _instruction, _expected, _held, _folder, _rows, _error;
    private readonly ProgressBar _progress = new() { Height = 6, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _reason = new() { Width = 260, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _note = new() { Width = 260, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button _start, _pause, _skip, _addNote, _stop, _export;

    public DrivePage()
    {
        _start = Button(L.Choose("Rögzítés indítása", "Start recording"), "Btn.Primary", () => D.Start());
        // The label stays empty until the first Refresh sets it to Pause or Resume.
        _pause = Button("", "Btn", D.Pause);
        _stop = Button(L.Choose("Leállítás", "Stop"), "Btn.Danger", () => D.Stop("user_stop"));
        _export = Button(L.Choose("ZIP exportálása…", "Export ZIP…"), "Btn", Export);
        _skip = Button(L.Choose("Szakasz kihagyása", "Skip stage"), "Btn", () =>
        {
            // A blank or whitespace-only reason is replaced by the localized default, so a skip
            // always records a reason. The box is cleared only after the skip.
            D.Skip(_reason.Text.Trim().Length > 0 ? _reason.Text.Trim() : L.Choose("kihagyva a felhasználó által", "skipped by user"));
            _reason.Clear();
        });
        _addNote = Button(L.Choose("Megjegyzés hozzáadása", "Add note"), "Btn", () =>
        {
            // A whitespace-only note is ignored, and the text box keeps what was typed.
            if (_note.Text.Trim().Length == 0) return;
            D.Note(_note.Text.Trim());
            _note.Clear();
        });

        var steps = new StackPanel();
        // One line per stage, built once. Refresh rewrites their text and colours by index, so
        // _steps and D.Steps must stay the same length and order.
        _steps = D.Steps.Select(s =>
        {
            var t = new TextBlock { Text = s.Title, FontSize = 13, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
            steps.Children.Add(t);
            return t;
        }).ToArray();

        _title = new TextBlock { Style = (Style)FindResource("T.H2") };
        _instruction = Body(new Thickness(0, 8, 0, 0));
        _expected = Body(new Thickness(0, 8, 0, 0));
        _expected.Foreground = (Brush)FindResource("B.Text3");
        _held = Body(new Thickness(0, 12, 0, 0));
        var current = Card(L.Choose("AKTUÁLIS SZAKASZ", "CURRENT STAGE"), _title, _instruction, _expected, _held, _progress,
            Row(new Thickness(0, 16, 0, 0), _reason, _skip), Row(new Thickness(0, 8, 0, 0), _note, _addNote));

        _folder = Body(new Thickness(0, 0, 0, 0));
        _rows = Body(new Thickness(0, 4, 0, 0));
        _error = Body(new Thickness(0, 4, 0, 0));
        _error.Foreground = (Brush)FindResource("B.Bad");
        var recording = Card(L.Choose("RÖGZÍTÉS", "RECORDING"), _folder, _rows, _error);

        var right = new StackPanel { Children = { current, recording } };
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 220 });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        var stepCard = Card(L.Choose("SZAKASZOK", "STAGES"), steps);
        stepCard.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(right, 2);
        cols.Children.Add(stepCard);
        cols.Children.Add(right);

        var intro = new Border { Style = (Style)FindResource("Callout.Info"), Margin = new Thickness(0, 0, 0, 14),
            Child = new TextBlock { Style = (Style)FindResource("T.Body"), Foreground = (Brush)FindResource("B.Text"),
                Text = L.Choose("Passzív rögzítés: mind a négy adatfolyamot naplózza, aktív vezérlést nem küld. Egy utas kezelje a programot; a szakaszok a feltétel teljesülésekor maguktól lépnek tovább.",
                                "Passive recording: logs all four data streams and sends no actuator commands. A passenger should operate the program; stages advance on their own once their condition holds.") } };
        var root = new StackPanel { Children = { intro, Row(new Thickness(0, 0, 0, 14), _start, _pause, _stop, _export), cols } };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) };

        _tick.Tick += (_, _) => Refresh();
        // Csak látható oldalon frissít; megjelenéskor az OnShown úgyis frissít.
        D.PropertyChanged += (_, _) => { if (_tick.IsEnabled) Refresh(); };
    }

    public override string Subtitle => L.Choose("Vezetett próbaút szakaszokkal, minden adatfolyam naplózásával és ZIP-exporttal",
                                                "Guided test drive in stages, logging every data stream, with ZIP export");

    public override StreamId[] Streams => [StreamId.PcmMain, StreamId.PcmAux, StreamId.Tcm, StreamId.Dtc];

    public override void OnShown() { _tick.Start(); Refresh(); }

    public override Task OnHiddenAsync() { _tick.Stop(); return Task.CompletedTask; }

    private void Refresh()
    {
        bool running = D.IsRunning;
        // Clamped so the card shows a valid stage even when Index is past the last stage or below
        // zero. The list markers below use the raw Index, so no line is marked when it is out of
        // range.
        int index = Math.Clamp(D.Index, 0, D.Steps.Length - 1);
        for (int i = 0; i < _steps.Length; i++)
        {
            // Markers appear only while running. After a stop, every line goes back to plain.
            bool done = running && i < D.Index, now = running && i == D.Index;
            _steps[i].Text = (done ? "✓  " : now ? "▶  " : "    ") + D.Steps[i].Title;
            _steps[i].FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal;
            _steps[i].Foreground = (Brush)FindResource(now ? "B.Accent" : done ? "B.Good" : "B.Text2");
        }
        var step = D.Steps[index];
        _title.Text = $"{index + 1}/{D.Steps.Length} · {step.Title}";
        _instruction.Text = step.Instruction;
        _expected.Text = step.Expected;
        _held.Text = !running ? L.Choose("A rögzítés nem fut.", "Recording is not running.")
                   : D.Paused ? L.Choose("Szüneteltetve.", "Paused.")
                   : string.Format(L.Culture, L.Choose("A feltétel {0:0.0} / {1} mp óta teljesül.", "Condition held for {0:0.0} / {1} s."), D.HeldSeconds, step.Seconds);
        // The maximum is at least 1, so a zero-second stage still has a usable bar.
        _progress.Maximum = Math.Max(1, step.Seconds);
        // Capped at the stage length. For example, 7.3 s held on a 5 s stage shows a full bar at
        // 5.
        _progress.Value = running ? Math.Min(step.Seconds, D.HeldSeconds) : 0;

        _start.IsEnabled = !running;
        _pause.IsEnabled = _stop.IsEnabled = _skip.IsEnabled = _addNote.IsEnabled = running;
        _pause.Content = D.Paused ? L.Choose("Folytatás", "Resume") : L.Choose("Szünet", "Pause");
        var rec = D.Recorder;
        // Export is offered only once the recorder is closed, so a running recording is never
        // zipped.
        _export.IsEnabled = rec is { IsClosed: true };
        _folder.Text = rec is null ? L.Choose("Még nincs rögzítés.", "No recording yet.") : L.Choose("Mappa: ", "Folder: ") + rec.DirectoryPath;
        _rows.Text = rec is null ? "" : string.Format(L.Culture, L.Choose("{0} sor rögzítve", "{0} rows recorded"), rec.Rows);
        _error.Text = rec?.Error ?? "";
        // The error line takes no space unless there is an error.
        _error.Visibility = rec?.Error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Export()
    {
        // Does nothing before the first recording.
        if (D.Recorder is not { } rec) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.Choose("ZIP-csomag (*.zip)|*.zip", "ZIP package (*.zip)|*.zip"),
            FileName = Path.GetFileName(rec.DirectoryPath) + ".zip",
        };
        // Cancelling the dialog does nothing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            rec.Export(dialog.FileName);
            S.SetStatus(L.Choose("Exportálva: ", "Exported: ") + dialog.FileName, StatusKind.Good);
        }
        catch (Exception e) { S.SetStatus(L.Choose("Az export nem sikerült: ", "Export failed: ") + e.Message, StatusKind.Bad); }
    }

    private Button Button(string text, string style, Action click)
    {
        var b = new Button { Content = text, Style = (Style)FindResource(style) };
        // Refresh runs after every command, so button states update at once, even when the page is
        // hidden or no property change arrives.
        b.Click += (_, _) => { click(); Refresh(); };
        return b;
    }

    private TextBlock Body(Thickness margin) => new() { Style = (Style)FindResource("T.Body"), Margin = margin };

    private Border Card(string label, params UIElement[] content)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("T.Label"), Margin = new Thickness(0, 0, 0, 10) });
        foreach (var c in content) panel.Children.Add(c);
        return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14), Child = panel };
    }

    private static StackPanel Row(Thickness margin, params FrameworkElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin };
        // The first item keeps its own margin. Every later item's margin is replaced by a 10-unit
        // left gap.
        foreach (var e in items) { if (row.Children.Count > 0) e.Margin = new Thickness(10, 0, 0, 0); row.Children.Add(e); }
        return row;
    }
}
