/*
 * Runs the guided drive stage by stage. Start opens a DriveRecording and enters stage 0, and
 * AppState passes each received frame to OnFrame, which writes it to the recording. For PcmMain
 * frames only, OnFrame also updates a smoothed speed trend and tests the current stage with
 * DriveSteps.Matches. HeldSeconds counts how long that match has lasted without a break; once it
 * reaches the stage's Seconds a complete event is logged and Next enters the following stage, or
 * closes the recording after the last one. Pause, Skip, Note, Stop and OnFrame all work under
 * _gate, and after each change of IsRunning AppState.UpdateWanted is called so polling switches
 * between all streams and the page's.
 */
using System.Runtime.Versioning;
using BelbeVio.Core;

namespace BelbeVio.State;

/// <summary>
/// The guided drive: the stages of DriveSteps over one DriveRecording. A stage completes by itself
/// once its condition has held for its Seconds. Every change of course goes to events.jsonl.
/// </summary>
public sealed class DriveSession : Observable
{
    private readonly AppState _app;
    /// <summary>
    /// Keeps frame processing and user commands such as Pause, Skip and Stop from interleaving.
    /// </summary>
    private readonly object _gate = new();
    private double? _previousSpeed;
    private double _speedTrend;
    private DateTime _previousAt;
    /// <summary>
    /// Start of the current unbroken match; null means the condition is not holding.
    /// </summary>
    private DateTime? _heldSince;
    /// <summary>
    /// Typed as object so that the field does not name the Windows-only synthesizer type; Say
    /// creates it on first use.
    /// </summary>
    private object? _voice;

    internal DriveSession(AppState app) => _app = app;

    public DriveStep[] Steps { get; } = DriveSteps.Create();

    /// <summary>Each new stage's instruction is spoken (Windows only).</summary>
    public bool Speak { get; set; } = true;

    /// <summary>Kept after the stop, for export.</summary>
    public DriveRecording? Recorder { get; private set; }

    private bool _isRunning;
    public bool IsRunning { get => _isRunning; private set => Set(ref _isRunning, value); }

    private bool _paused;
    public bool Paused { get => _paused; private set => Set(ref _paused, value); }

    private int _index;
    public int Index { get => _index; private set => Set(ref _index, value); }

    /// <summary>How long the current stage's condition has held, in seconds.</summary>
    private double _heldSeconds;
    public double HeldSeconds { get => _heldSeconds; private set => Set(ref _heldSeconds, value); }

    protected override void Raise(string? name) => _app.Ui(() => base.Raise(name));

    public bool Start()
    {
        lock (_gate)
        {
            // Returns false while a recording is running; after Stop, a new Start creates a new
            // Recorder.
            if (IsRunning) return false;
            if (!_app.IsConnected)
            {
                _app.SetStatus(L.Choose("A menetrögzítéshez csatlakozz a járműhöz (vagy indíts demó módot).", "Connect to the vehicle (or start demo mode) to record a drive."), StatusKind.Warn);
                return false;
            }
            // A passive recording sends no actuator commands, so a running control blocks it.
            if (_app.HasControls)
            {
                _app.SetStatus(L.Choose("Menetrögzítés előtt állítsd le az aktív tesztet.", "Stop the active test before recording a drive."), StatusKind.Warn);
                return false;
            }
            // If the constructor throws, Recorder and IsRunning are left unchanged.
            try { Recorder = new DriveRecording(_app.Settings.SnapshotDir, _app.IsDemo, _app.Settings); }
            catch (Exception e)
            {
                _app.SetStatus(e.Message, StatusKind.Bad);
                return false;
            }
            Paused = false;
            IsRunning = true;
            Enter(0);
        }
        // Called after the lock is released, once IsRunning is already true, so all four streams
        // start being polled.
        _app.UpdateWanted();
        _app.SetStatus(L.Choose("Menetrögzítés fut: ", "Drive recording: ") + Recorder.DirectoryPath, StatusKind.Good);
        return true;
    }

    /// <summary>Toggles the pause; a paused stage does not advance.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            Paused = !Paused;
            // Both pausing and resuming reset the hold, so a stage counts its Seconds again from
            // the resume.
            _heldSince = null;
            HeldSeconds = 0;
            Recorder!.Event(Paused ? "pause" : "resume", "");
        }
    }

    public void Skip(string reason)
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            Recorder!.Event("skipped", reason);
            // On the last stage, Next finishes the recording as completed.
            Next();
        }
    }

    public void Note(string text)
    {
        lock (_gate) { if (IsRunning) Recorder!.Event("note", text); }
    }

    public void Stop(string reason)
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            Recorder!.Finish(reason);
            IsRunning = false;
            Paused = false;
            HeldSeconds = 0;
        }
        _app.UpdateWanted();
        _app.SetStatus(L.Choose("Menetrögzítés lezárva: ", "Drive recording closed: ") + Recorder!.DirectoryPath, StatusKind.Info);
    }

    /// <summary>Called for every received frame: writes the row and follows the current stage.</summary>
    internal void OnFrame(StreamId stream, FrameSet frames)
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            Recorder!.Frame(stream, frames);
            // Only PcmMain frames drive the stage tracking; frames from other streams are just
            // recorded.
            if (stream != StreamId.PcmMain) return;
            var now = DateTime.UtcNow;
            var speed = Pids.ById["1-21"].Compute(frames, true);
            var previous = _previousSpeed;
            // Speed change in km/h per second between successive frames, smoothed against the
            // speed's coarse steps.
            if (speed is double s && previous is double p && now > _previousAt)
                _speedTrend += ((s - p) / (now - _previousAt).TotalSeconds - _speedTrend) * 0.3;
            // Updated even while paused, so after a resume the trend does not span the pause.
            _previousSpeed = speed;
            _previousAt = now;
            if (Paused) return;
            var step = Steps[Index];
            // Given the speed from before this frame and the smoothed trend.
            if (!DriveSteps.Matches(step.Key, frames, previous, _speedTrend))
            {
                _heldSince = null;
                HeldSeconds = 0;
                return;
            }
            // Example: if Seconds is 5 and matching begins at t0, a frame at t0+5.1 gives
            // HeldSeconds 5.1, and the stage completes.
            _heldSince ??= now;
            HeldSeconds = (now - _heldSince.Value).TotalSeconds;
            if (HeldSeconds >= step.Seconds)
            {
                Recorder.Event("complete", step.Key);
                Next();
            }
        }
    }

    private void Next()
    {
        // Runs under _gate, because all its callers hold the lock.
        if (Index + 1 < Steps.Length) Enter(Index + 1);
        else
        {
            Recorder!.Finish("completed");
            IsRunning = false;
            HeldSeconds = 0;
            _app.UpdateWanted();
            _app.SetStatus(L.Choose("A menetrögzítés minden szakasza kész; a ZIP exportálható.", "Every drive stage is done; the ZIP can be exported."), StatusKind.Good);
        }
    }

    private void Enter(int index)
    {
        Index = index;
        _heldSince = null;
        HeldSeconds = 0;
        var step = Steps[index];
        // Set before the stage event is written.
        Recorder!.Stage = step.Key;
        Recorder.Event("stage", step.Instruction);
        if (Speak && OperatingSystem.IsWindows()) Say(step.Title + ". " + step.Instruction);
    }

    [SupportedOSPlatform("windows")]
    private void Say(string text)
    {
        var voice = (System.Speech.Synthesis.SpeechSynthesizer)(_voice ??= new System.Speech.Synthesis.SpeechSynthesizer());
        // Cancels earlier speech, so only the newest instruction is spoken.
        voice.SpeakAsyncCancelAll();
        voice.SpeakAsync(text);
    }
}
