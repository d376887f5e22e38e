/*
 * Builds every PidValue once in the constructor, groups them by stream, and subscribes to the
 * ScanService's frame, comm, rate and link-trouble events. Each arriving frame is stored in
 * Frames, then written to the CSV log under _logGate, then handed to the DriveSession, and last
 * used on the UI context to update that stream's values and raise FrameUpdated. The streams that
 * are polled follow the shown page, or all four while a drive runs, and are recomputed by
 * UpdateWanted whenever either of these changes. Controls started through StartControlAsync stay
 * registered in _controls until they are stopped, the page is left or the link is dropped, so
 * their resume frames and return-to-normal can still be sent.
 */
using System.Collections.ObjectModel;
using System.IO;
using BelbeVio.Core;

namespace BelbeVio.State;

/// <summary>
/// The program's one shared state: settings, the scanner and its link, the latest frames and the
/// PID values, the communication log, the CSV log, active output controls and the guided drive.
/// Changes for the UI are raised on the SynchronizationContext captured when it is created (inline
/// where there is none).
/// </summary>
public sealed class AppState : Observable
{
    /// <summary>
    /// Created by the type's initializer, so the constructor runs on whichever thread first
    /// initializes AppState, and that thread's context and identity become the target that Ui posts
    /// to.
    /// </summary>
    public static AppState I { get; } = new();

    /// <summary>
    /// The streams polled while a drive recording runs; they are also cleared on disconnect and
    /// checked by TakeSnapshot.
    /// </summary>
    private static readonly StreamId[] AllStreams = [StreamId.PcmMain, StreamId.PcmAux, StreamId.Tcm, StreamId.Dtc];
    /// <summary>
    /// When null, as under a test runner without WPF, Ui runs every action inline on the calling
    /// thread.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly Thread _uiThread = Thread.CurrentThread;
    /// <summary>
    /// Makes OnFrame's row writes wait for ToggleLogging's open and close, so a row is never
    /// written to a logger that is being disposed.
    /// </summary>
    private readonly object _logGate = new();
    /// <summary>
    /// Lets OnFrame update only the values whose definition belongs to the arrived stream, instead
    /// of every PID.
    /// </summary>
    private readonly Dictionary<StreamId, PidValue[]> _byStream;
    // Active output controls by key, each with the frame that hands its output back on leaving.
    private readonly Dictionary<string, byte[]?> _controls = [];
    /// <summary>
    /// Empty until SetPageStreams is called, so outside a drive nothing is polled until a page asks
    /// for it.
    /// </summary>
    private StreamId[] _pageStreams = [];
    private CsvLogger? _log;

    private AppState()
    {
        Settings = AppSettings.Load();
        // Assigned to the field rather than through Metric, so loading neither saves the settings
        // back nor raises a change.
        _metric = Settings.Metric;
        Values = Pids.All.ToDictionary(p => p.Id, p => new PidValue(p));
        foreach (var v in Values.Values) v.ApplyUnits(_metric);
        _byStream = Values.Values.GroupBy(v => v.Def.Stream).ToDictionary(g => g.Key, g => g.ToArray());
        // Drive must exist before the scanner events are wired, because OnFrame and OnComm both
        // call into it.
        Drive = new DriveSession(this);
        Scan.FrameReceived += OnFrame;
        Scan.CommLog += OnComm;
        // These setters go through Set and the Raise override, so notifications from scanner
        // callbacks are still raised on the UI context.
        Scan.RateUpdated += r => Rate = r;
        Scan.LinkTrouble += t => LinkTrouble = t;
    }

    public AppSettings Settings { get; }
    public ScanService Scan { get; } = new();
    public FrameSet Frames { get; } = new();
    public IReadOnlyDictionary<string, PidValue> Values { get; }
    /// <summary>The newest 2000 bus entries; nothing is added while CommPaused.</summary>
    public ObservableCollection<CommEntry> Comm { get; } = [];
    public bool CommPaused { get; set; }
    public DriveSession Drive { get; }
    public event Action<StreamId>? FrameUpdated;

    private LinkState _state;
    public LinkState State
    {
        get => _state;
        // IsConnected and IsDemo are derived from State, so their changes are announced only when
        // State actually changes.
        private set { if (Set(ref _state, value)) { Raise(nameof(IsConnected)); Raise(nameof(IsDemo)); } }
    }
    /// <summary>
    /// Demo counts as connected, so controls, snapshots and drive recordings also work against the
    /// simulator.
    /// </summary>
    public bool IsConnected => State is LinkState.Online or LinkState.Demo;
    public bool IsDemo => State == LinkState.Demo;

    private string _linkText = "";
    public string LinkText { get => _linkText; private set => Set(ref _linkText, value); }

    private bool _linkTrouble;
    public bool LinkTrouble { get => _linkTrouble; private set => Set(ref _linkTrouble, value); }

    private double _rate;
    public double Rate { get => _rate; private set => Set(ref _rate, value); }

    private bool _metric;
    public bool Metric
    {
        get => _metric;
        set
        {
            // Set returns false for an unchanged value, so assigning the same unit neither saves
            // the settings nor converts the values again.
            if (!Set(ref _metric, value)) return;
            Settings.Metric = value;
            Settings.Save();
            foreach (var v in Values.Values) v.ApplyUnits(value);
        }
    }

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    private StatusKind _statusKind;
    public StatusKind StatusKind { get => _statusKind; private set => Set(ref _statusKind, value); }

    private bool _controlActive;
    public bool ControlActive { get => _controlActive; private set => Set(ref _controlActive, value); }

    private bool _isLogging;
    public bool IsLogging { get => _isLogging; private set => Set(ref _isLogging, value); }

    private string _logInfo = "";
    public string LogInfo { get => _logInfo; private set => Set(ref _logInfo, value); }

    /// <summary>
    /// Every property change of this object passes through here, so setters called from background
    /// callbacks notify on the UI context.
    /// </summary>
    protected override void Raise(string? name) => Ui(() => base.Raise(name));

    /// <summary>Runs the action on the UI's context: inline on its thread or where there is none.</summary>
    internal void Ui(Action action)
    {
        // Post is asynchronous: a caller on another thread returns before the action has run, so
        // it can still read the previous Status right after SetStatus.
        if (_ui is null || Thread.CurrentThread == _uiThread) action();
        else _ui.Post(_ => action(), null);
    }

    /// <summary>
    /// Both fields are set inside one action, so the UI sees the text and its kind change together.
    /// </summary>
    public void SetStatus(string text, StatusKind kind) => Ui(() => { Status = text; StatusKind = kind; });

    // ------------------------------------------------------------------ link

    public async Task<bool> ConnectAsync(bool demo, Action<string, bool>? step = null)
    {
        // Connecting, Online and Demo all return here; a call made while Connecting returns false,
        // because IsConnected is false in that state.
        if (State != LinkState.Offline) return IsConnected;
        void Step(string text, bool ok) => step?.Invoke(text, ok);
        // The licence gates the live vehicle connection; demo mode stays available.
        if (!demo && !LicenseManager.Current.IsActivated)
        {
            var refused = L.Choose("A valódi járműkapcsolathoz ezen a gépen érvényes PRO-aktiválás szükséges.", "Live vehicle access requires a valid PRO activation for this computer.");
            Step(refused, false);
            SetStatus(refused, StatusKind.Warn);
            return false;
        }
        // Moving to Connecting makes any concurrent ConnectAsync call return at the first check.
        State = LinkState.Connecting;
        try
        {
            Step(demo ? L.Choose("Szimulált PCM indítása…", "Starting the simulated PCM…")
                      : L.Choose($"Port megnyitása: {Settings.PortName}, {Settings.BaudRate} baud…", $"Opening {Settings.PortName} at {Settings.BaudRate} baud…"), true);
            // EchoingInterface is passed to the simulator and to Attach, so the simulated cable
            // echoes exactly as the bus expects.
            IAldlPort port = demo ? new SimulatedPcm(Settings.EchoingInterface) : new SerialAldlPort(Settings.PortName, Settings.BaudRate);
            await Scan.Attach(port, Settings.EchoingInterface);
            Step(L.Choose("Várakozás a PCM válaszára…", "Waiting for the PCM to answer…"), true);
            // A return-to-normal sent to the PCM serves as the probe; a null reply becomes an
            // IOException, so the catch path detaches the port and goes back to Offline.
            if (await Scan.Run(bus => bus.Transact(Aldl.ReturnToNormal(Aldl.Pcm))) is null)
                throw new IOException(L.Choose("A PCM nem válaszol: ellenőrizd a kábelt, a gyújtást és az interfész típusát.", "The PCM does not answer: check the cable, the ignition and the interface type."));
            LinkText = $"{port.Name} · {port.BaudRate} baud";
            LinkTrouble = false;
            State = demo ? LinkState.Demo : LinkState.Online;
            // Called after State is set, so polling starts for the streams the page chose before
            // the connection existed.
            UpdateWanted();
            var done = demo ? L.Choose("Demó mód: szimulált PCM.", "Demo mode: simulated PCM.") : L.Choose("Kapcsolódva a PCM-hez.", "Connected to the PCM.");
            Step(done, true);
            SetStatus(done, StatusKind.Good);
            return true;
        }
        catch (Exception e)
        {
            Step(e.Message, false);
            // Detaches whatever port was attached before the failure, so the next attempt starts
            // from a closed scanner.
            await Scan.Attach(null, false);
            State = LinkState.Offline;
            SetStatus(e.Message, StatusKind.Bad);
            return false;
        }
    }

    /// <summary>Ends a running drive recording and the CSV log, releases active controls and detaches the port.</summary>
    public async Task DisconnectAsync()
    {
        // The recording and the CSV log are closed first, while frames can still reach them;
        // controls are released before the port is detached, because SendAsync sends nothing once
        // the scanner is closed.
        if (Drive.IsRunning) Drive.Stop("disconnect");
        if (IsLogging) ToggleLogging();
        await LeavePageAsync(null);
        await Scan.Attach(null, false);
        State = LinkState.Offline;
        LinkText = "";
        LinkTrouble = false;
        Rate = 0;
        // Clearing frames and values keeps the UI from showing readings from the previous link.
        foreach (var s in AllStreams) Frames[s] = null;
        foreach (var v in Values.Values) v.Clear();
    }

    public async Task ShutdownAsync()
    {
        await DisconnectAsync();
        // Called only after DisconnectAsync has finished using the scanner.
        Scan.Dispose();
    }

    /// <summary>The shown page's streams are polled; while a drive recording runs, all four are.</summary>
    public void SetPageStreams(StreamId[]? streams)
    {
        _pageStreams = streams ?? [];
        UpdateWanted();
    }

    /// <summary>
    /// Reads Drive.IsRunning at the time of the call, so DriveSession calls this after each change
    /// of IsRunning.
    /// </summary>
    internal void UpdateWanted() => Scan.SetWanted(Drive.IsRunning ? AllStreams : _pageStreams);

    private void OnFrame(StreamId stream, byte[] frame)
    {
        // Stored first, so the log row, the drive stage check and the value update all see this
        // frame.
        Frames[stream] = frame;
        lock (_logGate)
        {
            if (_log is not null)
            {
                _log.Write(Frames);
                // Assigned under the lock; its change notification is posted through Ui and is not
                // raised on this thread.
                LogInfo = L.Choose($"{_log.Rows} sor", $"{_log.Rows} rows");
            }
        }
        Drive.OnFrame(stream, Frames);
        Ui(() =>
        {
            // The values read whatever Frames holds when the UI action runs, which after a Post
            // can already be a newer frame.
            if (_byStream.TryGetValue(stream, out var values))
                foreach (var v in values) v.Update(Frames, Metric);
            FrameUpdated?.Invoke(stream);
        });
    }

    private void OnComm(CommEntry entry)
    {
        // The recording keeps every entry, whatever the visible log's pause says.
        if (Drive.IsRunning) Drive.Recorder?.Bus(entry);
        // Entries that arrive while paused are dropped, not buffered for later.
        if (CommPaused) return;
        Ui(() =>
        {
            Comm.Add(entry);
            while (Comm.Count > 2000) Comm.RemoveAt(0);
        });
    }

    // ------------------------------------------------------------------ snapshot and CSV log

    public Snapshot? TakeSnapshot()
    {
        // True before the first connection and after DisconnectAsync, which resets all four
        // frames.
        if (AllStreams.All(s => Frames[s] is null))
        {
            SetStatus(L.Choose("Nincs menthető adat: előbb csatlakozz.", "No data to save: connect first."), StatusKind.Warn);
            return null;
        }
        try
        {
            var snapshot = Snapshot.From(Frames);
            var path = snapshot.Save(Settings.SnapshotDir);
            SetStatus(L.Choose("Pillanatkép mentve: ", "Snapshot saved: ") + path, StatusKind.Good);
            return snapshot;
        }
        catch (Exception e)
        {
            SetStatus(e.Message, StatusKind.Bad);
            return null;
        }
    }

    public void ToggleLogging()
    {
        // The whole open or close happens under the lock, so OnFrame either writes to the old
        // logger or skips the frame, never anything in between.
        lock (_logGate)
        {
            if (_log is { } log)
            {
                log.Dispose();
                _log = null;
                IsLogging = false;
                LogInfo = "";
                SetStatus(L.Choose($"CSV-napló mentve ({log.Rows} sor): ", $"CSV log saved ({log.Rows} rows): ") + log.Path, StatusKind.Good);
                return;
            }
            try
            {
                // The logger is given the current Metric when it is created.
                _log = new CsvLogger(Settings.SnapshotDir, Metric);
                IsLogging = true;
                LogInfo = L.Choose("0 sor", "0 rows");
                SetStatus(L.Choose("CSV-napló indult: ", "CSV log started: ") + _log.Path, StatusKind.Good);
            }
            catch (Exception e) { SetStatus(e.Message, StatusKind.Bad); }
        }
    }

    // ------------------------------------------------------------------ active tests (mode 4)

    internal bool HasControls => _controls.Count > 0;

    /// <summary>
    /// Sends a control frame and needs the PCM's mode-4 reply. With restartAfter the frame is
    /// repeated every 4 s, otherwise the PCM reverts. With monitorActive the control counts as an
    /// active test at once (ControlActive: reference bands hidden); otherwise once MarkControlUsed
    /// is called. resumeFrame is sent for it when the page is left.
    /// </summary>
    public async Task<bool> StartControlAsync(string key, byte[] frame, bool restartAfter, bool monitorActive, byte[]? resumeFrame = null)
    {
        // A running recording blocks active tests, and DriveSession.Start refuses while controls
        // are registered, so the two never overlap.
        if (Drive.IsRunning)
        {
            SetStatus(L.Choose("Aktív teszt előtt zárd le a menetrögzítést.", "Stop the drive recording before running an active test."), StatusKind.Warn);
            return false;
        }
        if (!IsConnected)
        {
            SetStatus(L.T("Nincs kapcsolat a járművel – előbb csatlakozz (vagy indíts demó módot)."), StatusKind.Warn);
            return false;
        }
        // Stops an existing keep-alive for the same key, so the old frame is not repeated while
        // the new one is being sent.
        Scan.StopKeepAlive(key);
        byte[]? reply;
        try { reply = await Scan.Run(bus => bus.Transact(frame)); }
        catch (Exception e) { SetStatus(e.Message, StatusKind.Bad); return false; }
        if (reply is null)
        {
            SetStatus(L.Choose("A vezérlőegység nem nyugtázta a parancsot.", "The control unit did not acknowledge the command."), StatusKind.Bad);
            return false;
        }
        // The same frame is resent every 4 s; the tests wait for at least two sends within 9 s.
        if (restartAfter) Scan.StartKeepAlive(key, TimeSpan.FromSeconds(4), frame);
        // A later start with the same key replaces the entry; a null resume frame is stored but
        // skipped by LeavePageAsync.
        _controls[key] = resumeFrame;
        if (monitorActive) MarkControlUsed();
        return true;
    }

    public void MarkControlUsed()
    {
        ControlActive = true;
        // References are recomputed right away, so the reference bands disappear as soon as
        // ControlActive becomes true.
        RefreshReferences();
    }

    public async Task StopControlAsync(string key, params byte[][] frames)
    {
        // The keep-alive stops before the release frames go out, so the control is not resent
        // after being released.
        Scan.StopKeepAlive(key);
        _controls.Remove(key);
        await SendAsync(frames);
        // ControlActive stays true while another key is still registered.
        if (_controls.Count == 0) ControlActive = false;
        RefreshReferences();
    }

    /// <summary>
    /// Ends every control: each one's resumeFrame, then return-to-normal (the PCM's when null).
    /// </summary>
    public async Task LeavePageAsync(byte[]? returnToNormal)
    {
        // Runs even with no registered controls, so no keep-alive outlives the page.
        Scan.StopAllKeepAlive();
        if (_controls.Count == 0 && !ControlActive) return;
        // For example, one control with resume frame R and one without gives [R,
        // return-to-normal].
        var frames = _controls.Values.OfType<byte[]>().Append(returnToNormal ?? Aldl.ReturnToNormal(Aldl.Pcm)).ToArray();
        // Cleared before the send, so a failed send still leaves no registered controls.
        _controls.Clear();
        await SendAsync(frames);
        ControlActive = false;
        RefreshReferences();
    }

    public async Task SendAsync(byte[][] frames)
    {
        if (!Scan.IsOpen || frames.Length == 0) return;
        // All frames are sent in order inside one Run call; an exception is reported as a Bad
        // status and not rethrown.
        try { await Scan.Run(bus => { foreach (var f in frames) bus.Send(f); }); }
        catch (Exception e) { SetStatus(e.Message, StatusKind.Bad); }
    }

    private void RefreshReferences() => Ui(() =>
    {
        foreach (var v in Values.Values) v.RefreshReference(Frames, Metric);
    });
}
