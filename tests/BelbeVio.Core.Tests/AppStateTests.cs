/*
 * Integration tests that run the shared AppState.I against the simulated PCM: connecting, polling,
 * reading and clearing trouble codes, active controls with keep-alives, snapshot and CSV files,
 * and the guided drive's event log. xUnit creates a new class instance for each test, so each test
 * gets its own temporary folder, and Dispose disconnects so the singleton starts every test
 * offline. Until polls a condition, since values arrive asynchronously from the scanner.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Core.Tests;

/// <summary>The jobs as the program joins them: AppState on the simulated PCM, without WPF.</summary>
public sealed class AppStateTests : IDisposable
{
    /// <summary>
    /// The singleton is shared by every test, so anything left connected or registered would carry
    /// into the next test unless Dispose cleans it up.
    /// </summary>
    private readonly AppState _s = AppState.I;
    private readonly string _dir = Directory.CreateTempSubdirectory("belbevio-state-").FullName;

    public AppStateTests()
    {
        AppSettings.ReadOnly = true;
        // Snapshot, CSV and drive recording files all go to this test's own temporary folder.
        _s.Settings.SnapshotDir = _dir;
    }

    public void Dispose()
    {
        // Blocks until the disconnect completes, because Dispose is synchronous.
        _s.DisconnectAsync().Wait();
        Directory.Delete(_dir, true);
    }

    private static async Task<bool> Until(Func<bool> condition, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition() && DateTime.UtcNow < end) await Task.Delay(50);
        // Checks once more after the loop, so a condition that became true right at the deadline
        // still passes.
        return condition();
    }

    [Fact]
    public async Task DemoConnectBringsLiveValuesAndDisconnectClearsThem()
    {
        var steps = new List<(string Text, bool Ok)>();
        int updates = 0;
        void OnUpdate(StreamId id) => Interlocked.Increment(ref updates);
        _s.FrameUpdated += OnUpdate;
        try
        {
            Assert.True(await _s.ConnectAsync(demo: true, (t, ok) => steps.Add((t, ok))));
            // The port, waiting and done steps must each be reported as successful.
            Assert.True(steps.Count >= 3 && steps.All(x => x.Ok));
            Assert.Equal(LinkState.Demo, _s.State);
            Assert.True(_s.IsConnected && _s.IsDemo);
            Assert.Contains("8192 baud", _s.LinkText);
            // Only PcmMain is polled, which is why Tcm is expected not to be fresh.
            _s.SetPageStreams([StreamId.PcmMain]);
            Assert.True(await Until(() => _s.Values["1-38"].Value is > 400));
            Assert.True(updates > 0 && _s.Frames.IsFresh(StreamId.PcmMain) && !_s.Frames.IsFresh(StreamId.Tcm));
            Assert.NotEmpty(_s.Comm);
            await _s.DisconnectAsync();
            Assert.Equal(LinkState.Offline, _s.State);
            Assert.Null(_s.Values["1-38"].Value);
            Assert.Null(_s.Frames[StreamId.PcmMain]);
        }
        finally { _s.FrameUpdated -= OnUpdate; }
    }

    [Fact]
    public async Task LiveConnectIsRefusedWithoutActivation()
    {
        Assert.False(LicenseManager.Current.IsActivated);
        var steps = new List<(string Text, bool Ok)>();
        Assert.False(await _s.ConnectAsync(demo: false, (t, ok) => steps.Add((t, ok))));
        Assert.Equal(LinkState.Offline, _s.State);
        // A refused live connection reports just the one failed step.
        Assert.False(Assert.Single(steps).Ok);
        Assert.Equal(StatusKind.Warn, _s.StatusKind);
        Assert.False(_s.Scan.IsOpen);
    }

    [Fact]
    public async Task TroubleCodesAreReadAndClearedAsDtcPageDoes()
    {
        Assert.True(await _s.ConnectAsync(demo: true));
        var frame = await _s.Scan.Run(bus => bus.Transact(Streams.Request(StreamId.Dtc), 600));
        Assert.Equal(4, Dtcs.Decode(frame!).Count);
        await _s.Scan.Run(bus => bus.Send(Aldl.ClearCodes()));
        frame = await _s.Scan.Run(bus => bus.Transact(Streams.Request(StreamId.Dtc), 600));
        Assert.Empty(Dtcs.Decode(frame!));
        await _s.DisconnectAsync();
        // Once disconnected, Scan.Run throws instead of returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Scan.Run(bus => bus.Transact(Aldl.ClearCodes())));
    }

    [Fact]
    public async Task ActiveControlHoldsIdleWithKeepAlivesAndHidesBands()
    {
        // Refused before any connection exists.
        Assert.False(await _s.StartControlAsync("idle", Mode4.Frame(Mode4.IdleRpm, "40"), true, true));
        Assert.True(await _s.ConnectAsync(demo: true));
        _s.SetPageStreams([StreamId.PcmMain]);
        // Waits for the reference band to appear, so its absence after the control starts shows
        // that the control hid it.
        Assert.True(await Until(() => _s.Values["1-1"].Reference is not null));
        var sent = new ConcurrentQueue<string>();
        void OnComm(CommEntry e) { if (e.Kind == CommKind.Tx) sent.Enqueue(e.Text); }
        _s.Scan.CommLog += OnComm;
        try
        {
            var frame = Mode4.Frame(Mode4.IdleRpm, Mode4.RpmCode(1200).ToString("X2"));
            Assert.True(await _s.StartControlAsync("idle", frame, restartAfter: true, monitorActive: true));
            Assert.True(_s.ControlActive && _s.Scan.HasKeepAlive);
            Assert.Null(_s.Values["1-1"].Reference);
            // Needs at least two sends of the frame: the first send plus at least one 4 s
            // keep-alive, all within 9 s.
            Assert.True(await Until(() => _s.Values["1-37"].Value == 1200 && sent.Count(t => t == Aldl.Hex(frame)) >= 2, 9000));
            await _s.StopControlAsync("idle", Mode4.Frame(Mode4.Release), Aldl.ReturnToNormal(Aldl.Pcm));
            Assert.False(_s.ControlActive || _s.Scan.HasKeepAlive);
            Assert.NotNull(_s.Values["1-1"].Reference);
            Assert.Contains(Aldl.Hex(Aldl.ReturnToNormal(Aldl.Pcm)), sent);

            // An unmonitored control counts as active only once the page marks it used; leaving
            // the page sends its resume frame, then return-to-normal.
            var resume = Mode4.Frame(Mode4.IdleRelease);
            // Started with monitorActive false, so ControlActive stays false until
            // MarkControlUsed.
            Assert.True(await _s.StartControlAsync("injector", Mode4.Frame(Mode4.InjectorOff, "3"), true, false, resume));
            Assert.False(_s.ControlActive);
            _s.MarkControlUsed();
            Assert.True(_s.ControlActive);
            sent.Clear();
            await _s.LeavePageAsync(null);
            // PcmMain poll requests are filtered out, leaving the resume frame followed by
            // return-to-normal.
            Assert.Equal([Aldl.Hex(resume), Aldl.Hex(Aldl.ReturnToNormal(Aldl.Pcm))], sent.Where(t => t != Aldl.Hex(Streams.Request(StreamId.PcmMain))));
            Assert.False(_s.ControlActive || _s.Scan.HasKeepAlive);
        }
        finally { _s.Scan.CommLog -= OnComm; }
    }

    [Fact]
    public async Task SnapshotAndCsvLogAreWrittenToTheSnapshotFolder()
    {
        // Nothing has been received before connecting, so TakeSnapshot returns null with a Warn
        // status.
        Assert.Null(_s.TakeSnapshot());
        Assert.Equal(StatusKind.Warn, _s.StatusKind);
        Assert.True(await _s.ConnectAsync(demo: true));
        _s.SetPageStreams([StreamId.PcmMain, StreamId.Tcm]);
        _s.ToggleLogging();
        Assert.True(_s.IsLogging);
        // The leading "0" makes an empty LogInfo parse as 0; "12 rows" becomes "012", which is 12.
        Assert.True(await Until(() => _s.Frames.IsFresh(StreamId.Tcm) && int.Parse("0" + _s.LogInfo.Split(' ')[0]) >= 5));
        var snapshot = _s.TakeSnapshot();
        Assert.NotNull(snapshot!.Main);
        Assert.Equal(snapshot.Tcm, Snapshot.Load(Assert.Single(Directory.GetFiles(_dir, "Pillanatkep_*.json"))).Tcm);
        _s.ToggleLogging();
        Assert.False(_s.IsLogging);
        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(_dir, "Naplo_*.csv")));
        Assert.StartsWith(L.T("Idő;Eltelt (s)"), lines[0]);
        // The header plus at least the five rows waited for above.
        Assert.True(lines.Length >= 6);
    }

    /// <summary>MainWindow.RunFeatureCheckAsync's sequence, against AppState.</summary>
    [Fact]
    public async Task GuidedDriveRunsTheFeatureCheckSequence()
    {
        // Refused while offline.
        Assert.False(_s.Drive.Start());
        Assert.True(await _s.ConnectAsync(demo: true));
        // An empty page: the recording must still poll all four streams, which data.csv checks
        // below.
        _s.SetPageStreams([]);
        _s.Drive.Speak = false;
        Assert.True(_s.Drive.Start());
        var recording = _s.Drive.Recorder!;
        // Stage 0 does not complete within 1.2 s on the simulator.
        await Task.Delay(1200);
        Assert.Equal(0, _s.Drive.Index);
        // A control is refused while the recording runs.
        Assert.False(await _s.StartControlAsync("audit", Mode4.Frame(Mode4.MilOn), true, true));
        _s.Drive.Pause();
        Assert.True(_s.Drive.Paused);
        _s.Drive.Pause();
        Assert.False(_s.Drive.Paused);
        _s.Drive.Skip("simulator starts with engine already running");
        // After the skip from stage 0, stage 1 completes by itself, as the stage and complete
        // events below show.
        Assert.True(await Until(() => _s.Drive.Index == 2, 6000));
        _s.Drive.Skip("cold simulator; warmup intentionally skipped");
        const string note = "integration note: árvíztűrő ; quoted \"value\"";
        _s.Drive.Note(note);
        _s.CommPaused = true;
        var shown = _s.Comm.Count;
        await Task.Delay(300);
        // While paused, the visible log gains no entries.
        Assert.Equal(shown, _s.Comm.Count);
        _s.CommPaused = false;
        _s.Drive.Stop("integration_complete");
        Assert.True(recording.IsClosed && !_s.Drive.IsRunning);

        var zip = Path.Combine(_dir, "drive-test.zip");
        recording.Export(zip);
        Assert.True(File.Exists(zip));
        var csv = File.ReadAllText(Path.Combine(recording.DirectoryPath, "data.csv"));
        Assert.All(new[] { ";PcmMain;", ";PcmAux;", ";Tcm;", ";Dtc;" }, x => Assert.Contains(x, csv));
        var raw = File.ReadAllLines(Path.Combine(recording.DirectoryPath, "aldl.jsonl"));
        Assert.DoesNotContain(raw, l => l.Contains("F4 64 04") || l.Contains("F5 64 04"));
        // The raw bus log also kept the entries that arrived while the visible log was paused.
        Assert.True(raw.Length > shown);
        var events = File.ReadAllLines(Path.Combine(recording.DirectoryPath, "events.jsonl"))
            .Select(l => JsonDocument.Parse(l).RootElement).ToList();
        var kinds = events.Select(e => e.GetProperty("Kind").GetString()).ToList();
        Assert.Equal(["start", "stage", "pause", "resume", "skipped", "stage", "complete", "stage", "skipped", "stage", "note", "finish"], kinds);
        Assert.Equal(note, events[kinds.IndexOf("note")].GetProperty("Note").GetString());
        // The final event records the stage that was current when Stop was called.
        Assert.Equal("idle", events[^1].GetProperty("Stage").GetString());

        Assert.True(_s.Drive.Start());
        // Each Start creates a new recording, while the previous one stays available for export.
        Assert.NotSame(recording, _s.Drive.Recorder);
        await Task.Delay(500);
        await _s.DisconnectAsync();
        Assert.False(_s.Drive.IsRunning);
        // DisconnectAsync ends the running recording and closes it.
        Assert.True(_s.Drive.Recorder!.IsClosed);
    }
}
