using System.Collections.ObjectModel;
using BelbeVio.Core;

namespace BelbeVio.State;

// SKELETON: signatures only, filled in by the State work.
public sealed class AppState : Observable
{
    public static AppState I { get; } = new();
    public AppSettings Settings { get; } = AppSettings.Load();
    public ScanService Scan { get; } = new();
    public FrameSet Frames { get; } = new();
    public IReadOnlyDictionary<string, PidValue> Values { get; } = new Dictionary<string, PidValue>();
    public ObservableCollection<CommEntry> Comm { get; } = new();
    public bool CommPaused { get; set; }
    public LinkState State { get; private set; }
    public bool IsConnected => State is LinkState.Online or LinkState.Demo;
    public bool IsDemo => State == LinkState.Demo;
    public string LinkText { get; private set; } = "";
    public bool LinkTrouble { get; private set; }
    public double Rate { get; private set; }
    public bool Metric { get; set; }
    public string Status { get; private set; } = "";
    public StatusKind StatusKind { get; private set; }
    public bool ControlActive { get; private set; }
    public bool IsLogging { get; private set; }
    public string LogInfo { get; private set; } = "";
    public DriveSession Drive { get; } = new();
    public event Action<StreamId>? FrameUpdated;
    public void SetStatus(string text, StatusKind kind) => throw new NotImplementedException();
    public Task<bool> ConnectAsync(bool demo, Action<string, bool>? step = null) => throw new NotImplementedException();
    public Task DisconnectAsync() => throw new NotImplementedException();
    public Task ShutdownAsync() => throw new NotImplementedException();
    public void SetPageStreams(StreamId[]? streams) => throw new NotImplementedException();
    public Snapshot? TakeSnapshot() => throw new NotImplementedException();
    public void ToggleLogging() => throw new NotImplementedException();
    public Task<bool> StartControlAsync(string key, byte[] frame, bool restartAfter, bool monitorActive, byte[]? resumeFrame = null) => throw new NotImplementedException();
    public Task StopControlAsync(string key, params byte[][] frames) => throw new NotImplementedException();
    public Task LeavePageAsync(byte[]? returnToNormal) => throw new NotImplementedException();
    public void MarkControlUsed() => throw new NotImplementedException();
    public Task SendAsync(byte[][] frames) => throw new NotImplementedException();
}

public sealed class DriveSession : Observable
{
    public bool IsRunning { get; private set; }
    public bool Paused { get; private set; }
    public bool Speak { get; set; } = true;
    public int Index { get; private set; }
    public DriveStep[] Steps { get; } = DriveSteps.Create();
    /// <summary>How long the current stage's condition has held, in seconds.</summary>
    public double HeldSeconds { get; private set; }
    public DriveRecording? Recorder { get; private set; }
    public bool Start() => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Skip(string reason) => throw new NotImplementedException();
    public void Note(string text) => throw new NotImplementedException();
    public void Stop(string reason) => throw new NotImplementedException();
}
