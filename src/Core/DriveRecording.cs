/*
 * Creates one timestamped folder per drive and fills it with a semicolon CSV of decoded PIDs, a
 * JSON-lines log of bus traffic and a JSON-lines event log, after writing metadata.json and
 * README.txt once at construction. Every later write goes through WriteSafe, which runs writes one
 * at a time under a single lock and, on the first IO or access failure, stores the message in
 * Error and closes all writers so that later calls do nothing. Finish logs a closing event and
 * then disposes. Export only runs after closing and zips the folder through a temporary file.
 */
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BelbeVio.Core;

public sealed class DriveRecording : IDisposable
{
    /// <summary>
    /// Lock shared by WriteSafe and Dispose, so a row or log line is never written while the
    /// writers are being closed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Started at construction, so every elapsed_s and Elapsed value counts from the same origin
    /// and is unaffected by changes to the wall clock.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StreamWriter _csv, _raw, _events;
    /// <summary>
    /// Set by Dispose or by a failed write and never cleared; once set, all Bus, Event and Frame
    /// calls are dropped.
    /// </summary>
    private bool _closed;
    public string DirectoryPath { get; }
    public int Rows { get; private set; }
    public bool IsDemo { get; }
    public string? Error { get; private set; }
    public bool IsClosed => _closed;
    /// <summary>
    /// Read, not locked, whenever an event or CSV row is built, so each line carries the stage
    /// current at that moment.
    /// </summary>
    public string Stage { get; set; } = "preparation";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DriveRecording(string root, bool demo, AppSettings settings)
    {
        // Each file is created fresh rather than appended to, written as UTF-8 with a BOM, and
        // flushed after every write.
        StreamWriter Open(string name) => new(Path.Combine(DirectoryPath, name), false, new UTF8Encoding(true)) { AutoFlush = true };
        IsDemo = demo;
        // Six hex characters of a new GUID follow the seconds-resolution local time, so two
        // recordings started in the same second still get separate folders.
        DirectoryPath = Path.Combine(root, $"Drive_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Guid.NewGuid().ToString("N")[..6]}");
        Directory.CreateDirectory(DirectoryPath);
        _csv = Open("data.csv"); _raw = Open("aldl.jsonl"); _events = Open("events.jsonl");
        // Column order must match Frame: eight fixed columns, then one column per PID in Pids.All
        // order, then four raw-frame columns.
        List<string> h = ["time_utc", "elapsed_s", "stage", "updated_stream", "pcm_age_s", "aux_age_s", "tcm_age_s", "dtc_age_s"];
        h.AddRange(Pids.All.Select(p => p.Id + " [" + p.UnitMetric + "]"));
        h.AddRange(["pcm_raw", "aux_raw", "tcm_raw", "dtc_raw"]);
        _csv.WriteLine(string.Join(';', h));
        File.WriteAllText(Path.Combine(DirectoryPath, "metadata.json"), JsonSerializer.Serialize(new
        {
            Format = 1, Application = "GM ALDL diag. PRO", Credit = "GARSARO coding.", Version = typeof(DriveRecording).Assembly.GetName().Version?.ToString(), CreatedUtc = DateTimeOffset.UtcNow,
            IsDemo = demo, Vehicle = "1995 GMC Sierra K1500 6.5L TD (user supplied; calibration unverified)", Port = settings.PortName, BaudRate = settings.BaudRate,
            EchoingInterface = settings.EchoingInterface, Language = settings.Language,
            Conventions = "SI, decimal point; semicolon delimiter; UTC timestamps; independent stream sampling; blanks mean unavailable/stale (>3s)",
            References = settings.References,
            Pids = Pids.All.Select(p => new { p.Id, Stream = p.Stream.ToString(), p.Name, Unit = p.UnitMetric }),
            Interpretation = "Reference envelopes are indicative, not pass/fail diagnostic limits. Raw ALDL includes flags, DTCs and calibration data."
        }, Json));
        File.WriteAllText(Path.Combine(DirectoryPath, "README.txt"), "GARSARO coding. / GM ALDL diag. PRO\n" + (demo ? "DEMO: simulated data, not a vehicle measurement.\n" : "LIVE VEHICLE RECORDING\n") + "data.csv: one row for every stream update, all PIDs in SI units, per-stream sample ages, raw frames.\naldl.jsonl: UTC + monotonic elapsed time, TX/RX/echo/errors, captured independently of the visible communication log.\nevents.jsonl: stage instructions, completion, skipped steps, notes and interruptions.\nmetadata.json: calibration context, units, PID map, user reference settings.\nStreams are sampled sequentially, not simultaneously. Check ages before correlating values.\nNo oil pressure, fuel supply pressure or EGT sensor is exposed by this program: absent measurements cannot be inferred.\nA stage completed means its observation conditions were met, not that the vehicle passed a diagnostic test.\n");
        // Logged while Stage is still "preparation", because nothing has changed it yet.
        Event("start", demo ? "DEMO" : "LIVE");
    }
    /// <summary>
    /// Only IOException and UnauthorizedAccessException are caught. The first one sets Error, marks
    /// the recording closed and disposes the writers. Any other exception passes to the caller and
    /// leaves the recording open.
    /// </summary>
    private void WriteSafe(Action a) { lock (_gate) { if (_closed) return; try { a(); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { Error = x.Message; _closed = true; CloseWriters(); } } }
    /// <summary>
    /// Time comes from the entry and is converted to UTC, but Elapsed is read from the recording
    /// clock when the line is written.
    /// </summary>
    public void Bus(CommEntry e) => WriteSafe(() => _raw.WriteLine(JsonSerializer.Serialize(new { Time = e.Time.ToUniversalTime(), Elapsed = _clock.Elapsed.TotalSeconds, Kind = e.Kind.ToString(), e.Text })));
    public void Event(string kind, string note) => WriteSafe(() => _events.WriteLine(JsonSerializer.Serialize(new { Time = DateTimeOffset.UtcNow, Elapsed = _clock.Elapsed.TotalSeconds, Stage, Kind = kind, Note = note })));
    public void Frame(StreamId stream, FrameSet frames) => WriteSafe(() =>
    {
        List<string> f = [DateTimeOffset.UtcNow.ToString("O"), FormatCell(_clock.Elapsed.TotalSeconds), Stage, stream.ToString()];
        // Stream ages are always written in the same PcmMain, PcmAux, Tcm, Dtc order as the
        // pcm/aux/tcm/dtc_age_s headers.
        foreach (var x in new[] { StreamId.PcmMain, StreamId.PcmAux, StreamId.Tcm, StreamId.Dtc }) f.Add(FormatCell(frames.AgeSeconds(x)));
        // A PID cell is left blank when its stream is not fresh, and also when Compute returns
        // null, because FormatCell turns null into "".
        foreach (var p in Pids.All) f.Add(frames.IsFresh(p.Stream) ? FormatCell(p.Compute(frames, true)) : "");
        // Raw frame bytes go in as hex, or blank when that stream has no frame yet.
        foreach (var x in new[] { StreamId.PcmMain, StreamId.PcmAux, StreamId.Tcm, StreamId.Dtc }) f.Add(frames[x] is { } b ? Aldl.Hex(b) : "");
        _csv.WriteLine(string.Join(';', f));
        // Incremented only after WriteLine returns, so a row whose write failed is not counted.
        Rows++;
    });
    /// <summary>
    /// Uses the invariant culture, so the decimal point is always ".", with at most six decimals
    /// and no trailing zeros. For example 3.14159265 gives "3.141593", 2.50 gives "2.5" and null
    /// gives "".
    /// </summary>
    internal static string FormatCell(double? value) => value?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// The finish event is written before the writers close. If the recording is already closed,
    /// the event is dropped and Dispose returns at once.
    /// </summary>
    public void Finish(string reason) { Event("finish", reason); Dispose(); }
    /// <summary>
    /// Each writer is disposed in its own try, so an IOException on one still lets the others
    /// close.
    /// </summary>
    private void CloseWriters() { foreach (var w in new StreamWriter[] { _csv, _raw, _events }) { try { w.Dispose(); } catch (IOException) { } } }
    /// <summary>
    /// Safe to call more than once: only the first call closes the writers.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_closed) return; _closed = true; CloseWriters(); } }
    public void Export(string destination)
    {
        // Closing first means all files are complete and released before the folder is zipped.
        if (!_closed) throw new InvalidOperationException(L.Choose("Export előtt állítsd le a rögzítést.", "Stop recording before exporting."));
        var full = Path.GetFullPath(destination); var source = Path.GetFullPath(DirectoryPath);
        // Stops the zip from being written inside the folder that is being zipped. The path
        // comparison ignores case.
        if (full.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Export destination must be outside the recording directory.");
        // The archive is built next to the destination under a random name and moved over it only
        // once complete. The finally block removes the temporary file if zipping or moving failed.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { ZipFile.CreateFromDirectory(DirectoryPath, temporary); File.Move(temporary, destination, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
