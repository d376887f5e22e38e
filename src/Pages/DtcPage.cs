/*
 * Builds the trouble-code page: a button bar and two cards listing decoded codes, split into
 * current and stored. ReadAsync asks the PCM for the Dtc stream through S.Scan.Run and stores the
 * reply in S.Frames[StreamId.Dtc]. It then decodes the reply with Dtcs.Decode and rebuilds both
 * lists with Fill. ClearAsync sends the clear command, calls ReadAsync, and judges success from
 * the frame ReadAsync left in S.Frames. So the clear must come first, then the read, then the
 * check.
 */
using System.Windows;
using System.Windows.Controls;
using BelbeVio.Controls;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

public sealed class DtcPage : PageBase
{
    /// <summary>
    /// The two count labels are assigned through ListCard's out parameter inside the constructor,
    /// which is why they can still be readonly.
    /// </summary>
    readonly TextBlock _currentCount, _historyCount, _info;
    readonly StackPanel _current = new(), _history = new();
    readonly Button _read, _clear;

    public DtcPage()
    {
        _read  = new Button { Content = L.T("Hibakódok kiolvasása"), Style = (Style)FindResource("Btn.Primary") };
        // Starts disabled; ReadAsync enables it only after a read decodes at least one code.
        _clear = new Button { Content = L.T("Hibamemória törlése"), Style = (Style)FindResource("Btn.Danger"), Margin = new Thickness(10, 0, 0, 0), IsEnabled = false };
        // Both handlers are async lambdas; each awaited method catches its own exceptions and
        // reports them through S.SetStatus.
        _read.Click += async (_, _) => await ReadAsync();
        _clear.Click += async (_, _) => await ClearAsync();

        _info = new TextBlock { Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        bar.Children.Add(_read);
        bar.Children.Add(_clear);
        bar.Children.Add(_info);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The middle column is a fixed 14-unit gutter, so the two cards sit in columns 0 and 2.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var current = ListCard(L.T("Aktív hibák"), L.T("Jelenleg is fennálló hibák"), _current, out _currentCount);
        var history = ListCard(L.T("Tárolt hibák"),  L.T("Korábban előfordult (előzmény) hibák"), _history, out _historyCount);
        // Only the history card needs a column set; the current card stays in the default column
        // 0.
        Grid.SetColumn(history, 2);
        grid.Children.Add(current);
        grid.Children.Add(history);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        // As the last DockPanel child, the scroll viewer fills all the space below the docked bar.
        root.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Initial text only; the first successful read replaces both placeholders through Fill.
        Placeholder(_current, L.T("Olvasd ki a hibakódokat a fenti gombbal."));
        Placeholder(_history, "–");
    }

    public override string Subtitle => L.T("Diagnosztikai hibakódok (DTC) – a 6.5L TD PCM kétjegyű kódjai");

    /// <summary>
    /// Places the caller's own list panel into the card under a header that has the count docked
    /// right. The same panel instance is later refilled in place, so the card never needs
    /// rebuilding.
    /// </summary>
    Border ListCard(string title, string sub, StackPanel list, out TextBlock count)
    {
        count = new TextBlock { FontFamily = (System.Windows.Media.FontFamily)FindResource("F.Num"), FontSize = 22, Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), Text = "–" };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(count, Dock.Right);
        head.Children.Add(count);
        var titlePanel = new StackPanel();
        titlePanel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("T.H2") });
        titlePanel.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), Margin = new Thickness(0, 2, 0, 0) });
        head.Children.Add(titlePanel);

        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(list);

        return new Border { Style = (Style)FindResource("Card"), VerticalAlignment = VerticalAlignment.Top, Child = body };
    }

    /// <summary>
    /// Replaces the whole list with one row. With good set, an icon glyph is added first and the
    /// text uses the B.Good brush instead of the dim one.
    /// </summary>
    void Placeholder(StackPanel list, string text, bool good = false)
    {
        list.Children.Clear();
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 6) };
        if (good) row.Children.Add(new TextBlock { Text = "\uE73E", Style = (Style)FindResource("T.Icon"), Foreground = (System.Windows.Media.Brush)FindResource("B.Good"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, Foreground = (System.Windows.Media.Brush)FindResource(good ? "B.Good" : "B.Text3") });
        list.Children.Add(row);
    }

    /// <summary>
    /// Count colour is B.Good for zero hits, else B.Bad for current and B.Warn for stored. For
    /// example, two stored hits show "2" in B.Warn and two rows with B.WarnSoft badges.
    /// </summary>
    void Fill(StackPanel list, List<DtcHit> hits, bool current, TextBlock count)
    {
        count.Text = hits.Count.ToString();
        count.Foreground = (System.Windows.Media.Brush)FindResource(hits.Count == 0 ? "B.Good" : current ? "B.Bad" : "B.Warn");

        // An empty list gets a positive placeholder, and the early return skips building badge
        // rows.
        if (hits.Count == 0) { Placeholder(list, current ? L.T("Nincs aktív hiba") : L.T("Nincs tárolt hiba"), good: true); return; }

        list.Children.Clear();
        foreach (var h in hits)
        {
            var badge = new Border
            {
                Width = 46, Height = 32, CornerRadius = new CornerRadius(7),
                Background = (System.Windows.Media.Brush)FindResource(current ? "B.BadSoft" : "B.WarnSoft"),
                Margin = new Thickness(0, 0, 14, 0),
                Child = new TextBlock
                {
                    Text = h.Info.Code.ToString(), FontFamily = (System.Windows.Media.FontFamily)FindResource("F.Num"),
                    FontSize = 17, FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource(current ? "B.Bad" : "B.Warn"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Each row shows the Hu text as the main line and the En text as a smaller dim line
            // beneath it.
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = h.Info.Hu, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("B.Text") });
            text.Children.Add(new TextBlock { Text = h.Info.En, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), Margin = new Thickness(0, 2, 0, 0) });

            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            // The badge is docked left, so the wrapping text takes the remaining width of the row.
            DockPanel.SetDock(badge, Dock.Left);
            line.Children.Add(badge);
            line.Children.Add(text);
            list.Children.Add(line);
        }
    }

    /// <summary>
    /// Public and also awaited by ClearAsync. It leaves the decoded frame in S.Frames and its own
    /// status message behind.
    /// </summary>
    public async Task ReadAsync()
    {
        // Returns before the button is disabled, so nothing needs restoring on this path.
        if (!S.IsConnected) { S.SetStatus(L.T("A hibakódok kiolvasásához csatlakozz a járműhöz."), StatusKind.Warn); return; }
        // Disabled to block overlapping reads. The finally block re-enables it on every path
        // inside the try, including the null-frame return.
        _read.IsEnabled = false;
        S.SetStatus(L.T("Hibakódok kiolvasása…"), StatusKind.Info);
        try
        {
            // A null reply means no usable PCM answer; 600 is passed to Transact unchanged.
            var frame = await S.Scan.Run(bus => bus.Transact(Core.Streams.Request(StreamId.Dtc), 600));
            if (frame is null) { S.SetStatus(L.T("Érvénytelen PCM válasz – próbáld újra."), StatusKind.Bad); return; }

            // Stored before decoding so ClearAsync can inspect it. On a null reply this entry
            // keeps whatever frame it held before.
            S.Frames[StreamId.Dtc] = frame;
            var all = Dtcs.Decode(frame);
            // The decoded list is split by each hit's Current flag, keeping Decode's order within
            // each card.
            Fill(_current, all.Where(h => h.Current).ToList(), current: true, _currentCount);
            Fill(_history, all.Where(h => !h.Current).ToList(), current: false, _historyCount);

            // Clearing only makes sense once at least one code has been decoded.
            _clear.IsEnabled = all.Count > 0;
            _info.Text = L.F($"Utolsó kiolvasás: {DateTime.Now:HH:mm:ss}");
            // Zero codes gives a Good status, any codes a Warn status with the count.
            S.SetStatus(all.Count == 0 ? L.T("Nincs tárolt hibakód.")
                 : L.F($"{all.Count} hibakód található."),
                all.Count == 0 ? StatusKind.Good : StatusKind.Warn);
        }
        catch (Exception e) { S.SetStatus(L.T("Hiba a kiolvasás közben: ") + e.Message, StatusKind.Bad); }
        finally { _read.IsEnabled = true; }
    }

    /// <summary>
    /// Checks that recording is stopped and the link is connected, then asks for confirmation. It
    /// sends the clear, re-reads, and overwrites ReadAsync's status with its own verdict.
    /// </summary>
    async Task ClearAsync()
    {
        // Refused while a drive recording runs. A missing connection returns without any status
        // message.
        if (S.Drive.IsRunning) { S.SetStatus(L.Choose("Hibakódtörlés előtt zárd le a menetrögzítést.", "Stop drive recording before clearing trouble codes."), StatusKind.Warn); return; }
        if (!S.IsConnected) return;
        if (!Dialog.Confirm(L.T("Hibamemória törlése?"),
            L.T("Az összes aktív és tárolt hibakód törlődik a PCM memóriájából. A művelet nem vonható vissza.\n\nTörlés előtt érdemes pillanatképet menteni."),
            L.T("Törlés"), true, "Mégse")) return;

        try
        {
            // Send, not Transact: no reply is awaited here, so success is only known from the
            // re-read.
            await S.Scan.Run(bus => bus.Send(Aldl.ClearCodes()));
            // Verify: the PCM is the only authority on whether anything went.
            await ReadAsync();
            // ReadAsync handles its own errors, so this may still be the frame from an earlier
            // read if the re-read failed.
            var frame = S.Frames[StreamId.Dtc];
            // Success requires a stored frame that decodes to zero codes. Anything else, including
            // a stale frame that still holds codes, reports that the memory was not cleared.
            if (frame is not null && Dtcs.Decode(frame).Count == 0)
                S.SetStatus(L.T("A hibamemória törölve."), StatusKind.Good);
            else
                S.SetStatus(L.T("Valami nem sikerült – a hibamemória nem törlődött (az aktív hibák azonnal visszajöhetnek)."), StatusKind.Warn);
        }
        catch (Exception e) { S.SetStatus(L.T("Hiba a törlés közben: ") + e.Message, StatusKind.Bad); }
    }
}
