/*
 * Creates a timestamped CSV file and writes its header, then appends one row per Write with the
 * time, the seconds since construction, and one cell per logged PID. The PID list is fixed in the
 * constructor, so the header and every row line up column for column.
 */
using System.IO;
using System.Text;

namespace BelbeVio.Core;

/// <summary>
/// Log recording to CSV (semicolon separated), with a time and an
/// elapsed-seconds column.
/// </summary>
public sealed class CsvLogger : IDisposable
{
    private readonly StreamWriter _w;
    private readonly DateTime _start = DateTime.Now;
    private readonly PidDef[] _pids;
    private readonly bool _metric;

    public string Path { get; }
    public int Rows { get; private set; }

    public CsvLogger(string dir, bool metric)
    {
        Directory.CreateDirectory(dir);
        Path = System.IO.Path.Combine(dir, $"Naplo_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv");
        _w = new StreamWriter(Path, false, new UTF8Encoding(true));
        _metric = metric;
        // Raw-format and Info-group PIDs are dropped, and this array sets the column order for the
        // header and every row.
        _pids = Pids.All.Where(p => p.Format != PidFormat.Raw && p.Group != PidGroup.Info).ToArray();

        var header = new StringBuilder(L.T("Idő;Eltelt (s)"));
        foreach (var p in _pids)
        {
            var unit = p.Unit(metric);
            // Semicolons in a translated name become commas, so a name cannot split into two
            // columns.
            header.Append(';').Append(L.T(p.Name).Replace(';', ',')).Append(unit.Length > 0 ? " [" + unit + "]" : "");
        }
        _w.WriteLine(header);
    }

    public void Write(FrameSet f)
    {
        var culture = L.Culture;
        var row = new StringBuilder();
        var now = DateTime.Now;
        row.Append(now.ToString("HH:mm:ss.fff", culture)).Append(';');
        row.Append((now - _start).TotalSeconds.ToString("F2", culture));
        foreach (var p in _pids)
        {
            row.Append(';');
            // A PID that computes null leaves an empty cell, which keeps the later columns
            // aligned.
            if (p.Compute(f, _metric) is { } v)
            {
                // Non-duration values keep one more decimal than Decimals, and at least two; for
                // example, Decimals 0 rounds 12.3456 to 12.35.
                row.Append(p.Format == PidFormat.Duration ? p.FormatValue(v) : Math.Round(v, Math.Max(p.Decimals, 1) + 1).ToString(culture));
            }
        }
        _w.WriteLine(row);
        Rows++;
    }

    /// <summary>
    /// Disposing closes the writer, which also flushes any rows still buffered.
    /// </summary>
    public void Dispose() => _w.Dispose();
}
