/*
 * Reads the PCM's full 64 KB address range in 64-byte blocks, shows progress and a retry log while
 * reading, then shows a hex dump and lets the user save the raw image as a .bin file. The start
 * button toggles: a click during a read cancels it through _cts, whose non-null value marks a read
 * in progress. Each block is read inside S.Scan.Run with up to five attempts. A block that never
 * answers stays zero and is logged. When a read ends, or the page is hidden, a return-to-normal
 * message goes to the PCM if still connected.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Pages;

public sealed class MemoryDumpPage : PageBase
{
    /// <summary>
    /// Bytes per read request: 65536 / 64 gives 1024 requests. It is also the address step and the
    /// progress increment.
    /// </summary>
    private const int Block = 64;
    private readonly Button _start, _save;
    private readonly ProgressBar _progress;
    private readonly TextBlock _state;
    private readonly TextBox _hex;
    /// <summary>
    /// Non-null only while a read runs; the finally block resets it whatever the outcome.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only when a read finishes without cancellation or exception. Save does nothing while it
    /// is null.
    /// </summary>
    private byte[]? _image;

    public MemoryDumpPage()
    {
        // The maximum equals the address-space size, so the bar value is simply the next address
        // to read.
        _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 65536, Margin = new Thickness(0, 14, 0, 0) };
        _start = new Button { Content = L.T("Kiolvasás indítása"), Style = (Style)FindResource("Btn.Primary"), MinWidth = 160 };
        _start.Click += async (_, _) => await StartStopAsync();
        _save = new Button { Content = L.T("Mentés .bin fájlba…"), Style = (Style)FindResource("Btn"), Margin = new Thickness(10, 0, 0, 0), IsEnabled = false };
        _save.Click += (_, _) => Save();
        _state = new TextBlock { Foreground = (System.Windows.Media.Brush)FindResource("B.Text3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(_start);
        bar.Children.Add(_save);
        bar.Children.Add(_state);
        var intro = new Border { Style = (Style)FindResource("Callout.Info"), Margin = new Thickness(0, 0, 0, 14) };
        intro.Child = new TextBlock
        {
            Style = (Style)FindResource("T.Body"),
            Text = L.T("A PCM memóriáját 64 bájtos blokkokban olvassa ki (0000–FFFF, 1024 kérés, kb. 2–3 perc). ") +
                   L.T("Hibás blokkot 5-ször próbál újra, utána nullákkal tölti ki és jelzi. Kiolvasás közben az élő adatok szünetelnek.")
        };
        _hex = new TextBox
        {
            IsReadOnly = true, FontFamily = (System.Windows.Media.FontFamily)FindResource("F.Mono"),
            FontSize = 12.5, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (System.Windows.Media.Brush)FindResource("B.Card"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("B.Line"), Padding = new Thickness(12),
            Margin = new Thickness(0, 14, 0, 0), Text = L.T("Még nincs kiolvasott adat.")
        };
        var top = new StackPanel();
        top.Children.Add(intro);
        top.Children.Add(bar);
        top.Children.Add(_progress);
        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        dock.Children.Add(_hex);
        Content = dock;
    }
    public override string Subtitle => L.T("PCM memória (ROM) kiolvasása és mentése");

    /// <summary>
    /// Cancelling only stops the loop before its next block; the message is then sent regardless.
    /// </summary>
    public override async Task OnHiddenAsync()
    {
        _cts?.Cancel();
        if (S.IsConnected) await S.SendAsync(new[] { Aldl.ReturnToNormal(Aldl.Pcm) });
    }

    private async Task StartStopAsync()
    {
        if (S.Drive.IsRunning)
        {
            S.SetStatus(L.Choose("Memóriakiolvasás előtt zárd le a menetrögzítést.", "Stop drive recording before reading memory."), StatusKind.Warn);
            return;
        }
        // A second click cancels and returns. The loop checks the token between blocks, so the
        // current block's attempts finish first.
        if (_cts is not null) { _cts.Cancel(); return; }
        if (!S.IsConnected) { S.SetStatus(L.T("A kiolvasáshoz csatlakozz a járműhöz."), StatusKind.Warn); return; }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _start.Content = L.T("Leállítás");
        _start.Style = (Style)FindResource("Btn.Danger");
        _save.IsEnabled = false;
        _hex.Text = L.T("Memória olvasása…");
        var log = new StringBuilder();
        // Starts zeroed, so a block that fails all attempts stays as zeros in the saved image.
        var image = new byte[65536];
        // Progress created on the UI thread runs its callback there. At moves the bar and label; a
        // non-null Line is added to the log, and the whole log is shown again.
        var progress = new Progress<(int At, string? Line)>(p =>
        {
            _progress.Value = p.At;
            _state.Text = $"0x{p.At:X4} / 0xFFFF";
            if (p.Line is not null) { log.AppendLine(p.Line); _hex.Text = L.T("Memória olvasása…\n") + log; }
        });
        // Report is called through IProgress because Progress<T> implements it explicitly.
        IProgress<(int At, string? Line)> rep = progress;
        var done = false;
        try
        {
            var addr = 0;
            while (addr < 0x10000 && !ct.IsCancellationRequested)
            {
                // Fixes this block's address for the bus lambda and its reports.
                var at = addr;
                var ok = await S.Scan.Run(bus =>
                {
                    for (var attempt = 1; attempt <= 5; attempt++)
                    {
                        var r = bus.Transact(Aldl.MemoryRead((ushort)at), 900);
                        // A valid reply needs at least 4 + 64 = 68 bytes, and the data starts at
                        // offset 3. For example, at = 0x0040 copies reply bytes 3–66 into
                        // image[0x40..0x7F].
                        if (r is { Length: >= 4 + Block })
                        {
                            Array.Copy(r, 3, image, at, Block);
                            return true;
                        }
                        // Each failed attempt logs a retry line; after the fifth failure the
                        // lambda returns false.
                        rep.Report((at, L.F($"Újrapróbálás {attempt}, 0x{at:X4}")));
                    }
                    return false;
                });
                if (!ok)
                    rep.Report((at, L.F($"Érvénytelen blokk: 0x{at:X4} – a kiolvasás sérült (nullákkal kitöltve).")));
                // Reports the next address. After the last block (0xFFC0) this is 0x10000, which
                // fills the bar, and the label reads "0x10000 / 0xFFFF".
                rep.Report((at + Block, null));
                addr += Block;
            }
            // An exception skips this line, so done stays false, and the read is treated like a
            // cancellation.
            done = !ct.IsCancellationRequested;
        }
        catch (Exception e) { log.AppendLine("Hiba: " + e.Message); }
        finally
        {
            _cts = null;
            _start.Content = L.T("Kiolvasás indítása");
            _start.Style = (Style)FindResource("Btn.Primary");
        }
        // Reports are posted to the UI thread; yielding lets those still queued run before the
        // final update, so none of them overwrites it.
        await Task.Yield();
        if (done)
        {
            _image = image;
            _save.IsEnabled = true;
            // Retry and invalid-block lines stay above the dump, so damaged areas remain visible.
            _hex.Text = (log.Length > 0 ? log + "\n" : "") + HexDump(image);
            S.SetStatus(L.T("Memória kiolvasva (64 KB)."), StatusKind.Good);
        }
        else
        {
            _hex.Text = L.T("Kiolvasás megszakítva.\n") + log;
            _progress.Value = 0;
            _state.Text = "";
        }
        // Runs after success, cancellation and error alike.
        if (S.IsConnected) await S.SendAsync(new[] { Aldl.ReturnToNormal(Aldl.Pcm) });
    }

    /// <summary>
    /// Each row holds 16 bytes: a 4-digit hex address, the bytes in hex, then an ASCII column. It
    /// assumes the length is a multiple of 16, which holds for the 65536-byte image (4096 rows).
    /// </summary>
    private static string HexDump(byte[] d)
    {
        var sb = new StringBuilder(d.Length * 5);
        sb.AppendLine(L.T("Cím        0  1  2  3  4  5  6  7  8  9  A  B  C  D  E  F   ASCII"));
        for (var a = 0; a < d.Length; a += 16)
        {
            sb.Append(a.ToString("X4")).Append(":     ");
            for (var i = 0; i < 16; i++) sb.Append(d[a + i].ToString("X2")).Append(' ');
            sb.Append("  ");
            for (var i = 0; i < 16; i++)
            {
                var c = (char)d[a + i];
                // Only bytes 0x20–0x7E print as themselves. For example, 0x41 shows as 'A' and
                // 0x0A shows as '.'.
                sb.Append(c is >= ' ' and < (char)127 ? c : '.');
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private void Save()
    {
        if (_image is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.T("BIN fájl (*.bin)|*.bin"),
            FileName = $"PCM_{DateTime.Now:yyyyMMdd_HHmm}.bin"
        };
        if (dialog.ShowDialog() != true) return;
        // A write failure shows the error and skips the success status.
        try { File.WriteAllBytes(dialog.FileName, _image); }
        catch (Exception e) { S.SetStatus(e.Message, StatusKind.Bad); return; }
        S.SetStatus("Mentve: " + Path.GetFileName(dialog.FileName), StatusKind.Good);
    }
}
