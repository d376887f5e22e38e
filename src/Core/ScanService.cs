/*
 * Runs all bus traffic on one background thread. Callers queue jobs through Run or Attach and
 * await tasks that this thread completes, while between jobs the loop sends keep-alive frames that
 * are due and polls the wanted streams in turn. Queued jobs come before keep-alives, and
 * keep-alives come before polling; with nothing to do, the loop waits up to 40 ms for a job.
 * Frames, link trouble and a per-second frame rate are reported through events raised on the
 * worker thread. Attach swaps the bus inside a job, so the bus never changes during another job or
 * a poll.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
namespace BelbeVio.Core;

public sealed class ScanService : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Job> _jobs = new();
    private readonly ConcurrentDictionary<string, KeepAlive> _keepAlive = new();
    private AldlBus? _bus;
    private volatile bool _running = true;
    /// <summary>
    /// Replaced as a whole array by SetWanted; the loop reads one snapshot per pass, so it needs no
    /// lock.
    /// </summary>
    private volatile StreamId[] _wanted = [];
    /// <summary>
    /// Touched only on the worker thread.
    /// </summary>
    private int _roundRobin, _failStreak, _rateCount;
    private readonly Stopwatch _rateWatch = Stopwatch.StartNew();
    public ScanService()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "ALDL" };
        _thread.Start();
    }
    public event Action<StreamId, byte[]>? FrameReceived;
    public event Action<CommEntry>? CommLog;
    public event Action<double>? RateUpdated;
    public event Action<bool>? LinkTrouble;
    public bool IsOpen => _bus != null;
    public string? PortName => _bus?.Port.Name;
    public void SetWanted(params StreamId[] streams) => _wanted = streams.Distinct().ToArray();

    public Task<T> Run<T>(Func<AldlBus, T> work)
    {
        // Asynchronous continuations keep awaiting callers from running their code on the worker
        // thread, which would stall polling.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // With no bus attached, the job throws, and Execute puts that exception into the caller's
        // task.
        _jobs.Add(new Job(b => b == null ? throw new InvalidOperationException(L.T("Nincs kapcsolat a járművel.")) : work(b), tcs));
        return AwaitJob<T>(tcs);
    }

    /// <summary>
    /// The result travels as object through the shared Job type and is cast back here.
    /// </summary>
    static async Task<T> AwaitJob<T>(TaskCompletionSource<object?> tcs) => (T)(await tcs.Task)!;

    public Task Run(Action<AldlBus> work) => Run<object?>(b => { work(b); return null; });

    public Task Attach(IAldlPort? port, bool echoing)
    {
        return RunRaw(() =>
        {
            // Keep-alives are tied to the current link, so they are cleared before the bus is
            // swapped; passing null only detaches and disposes the old port.
            _keepAlive.Clear();
            if (_bus != null)
            {
                _bus.Log -= OnLog;
                _bus.Port.Dispose();
                _bus = null;
            }
            if (port != null)
            {
                _bus = new AldlBus(port, echoing);
                _bus.Log += OnLog;
            }
            _failStreak = 0;
        });
    }

    private Task RunRaw(Action a)
    {
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _jobs.Add(new Job(_ => { a(); return null; }, tcs));
        return tcs.Task;
    }

    private void OnLog(CommEntry e) => CommLog?.Invoke(e);

    public void StartKeepAlive(string key, TimeSpan interval, params byte[][] frames) =>
        _keepAlive[key] = new KeepAlive { Frames = frames, Interval = interval, Due = DateTime.UtcNow + interval };
    public void StopKeepAlive(string key) => _keepAlive.TryRemove(key, out _);
    public void StopAllKeepAlive() => _keepAlive.Clear();
    public bool HasKeepAlive => !_keepAlive.IsEmpty;

    private void Loop()
    {
        while (_running)
        {
            // Any exception from a job dispatch, keep-alive send or poll is logged, and the loop
            // pauses 100 ms before carrying on.
            try
            {
                if (_jobs.TryTake(out var job))
                {
                    Execute(job);
                    continue;
                }
                if (_bus != null)
                {
                    // Only one due entry is served per pass; others wait for later passes, and
                    // each entry's next due time counts from when it was actually sent.
                    var due = _keepAlive.FirstOrDefault(k => k.Value.Due <= DateTime.UtcNow);
                    if (due.Value is { } ka) { foreach (var f in ka.Frames) _bus.Send(f); ka.Due = DateTime.UtcNow + ka.Interval; continue; }
                    var w = _wanted;
                    // Streams are polled in turn: with three wanted streams, the order is 0, 1, 2,
                    // 0, and so on.
                    if (w.Length > 0) { Poll(w[_roundRobin++ % w.Length]); continue; }
                }
                // This short wait keeps an idle loop from spinning while still picking up new jobs
                // quickly.
                if (_jobs.TryTake(out job, 40)) { Execute(job); }
                UpdateRate();
            }
            catch (Exception ex) { CommLog?.Invoke(new CommEntry(DateTime.Now, CommKind.Error, ex.Message)); Thread.Sleep(100); }
        }
    }

    private void Execute(Job job)
    {
        try { job.Done.TrySetResult(job.Work(_bus)); } catch (Exception ex) { job.Done.TrySetException(ex); }
    }

    private void Poll(StreamId s)
    {
        var resp = _bus!.Transact(Streams.Request(s), 600);
        // These are minimum frame lengths per stream; a shorter reply is logged and then counted
        // as a failure.
        var need = s switch
        {
            StreamId.PcmMain => 62,
            StreamId.PcmAux => 29,
            StreamId.Tcm => 63,
            _ => 28,
        };
        if (resp != null && resp.Length < need)
        {
            CommLog?.Invoke(new CommEntry(DateTime.Now, CommKind.Error, $"Short data frame ({s}): {resp.Length}/{need}"));
            resp = null;
        }
        if (resp != null)
        {
            // Recovery is reported only if trouble was previously signalled, which happens after
            // five consecutive failures.
            if (_failStreak >= 5) LinkTrouble?.Invoke(false);
            _failStreak = 0;
            _rateCount++;
            FrameReceived?.Invoke(s, resp);
        }
        else
        {
            _failStreak++;
            // Trouble is raised once, on exactly the fifth failure; later failures only add a 150
            // ms back-off between polls.
            if (_failStreak == 5) LinkTrouble?.Invoke(true);
            if (_failStreak > 5) Thread.Sleep(150);
        }
        UpdateRate();
    }

    private void UpdateRate()
    {
        if (_rateWatch.ElapsedMilliseconds >= 1000)
        {
            // The rate is frames per elapsed second; for example, 12 frames over 1200 ms reports
            // 10.
            RateUpdated?.Invoke(_rateCount * 1000.0 / _rateWatch.ElapsedMilliseconds);
            _rateCount = 0;
            _rateWatch.Restart();
        }
    }

    public void Dispose()
    {
        // The loop exits after its current pass, and the join waits at most 1.5 s before the port
        // is disposed.
        _running = false;
        _thread.Join(1500);
        _bus?.Port.Dispose();
    }

    private sealed record Job(Func<AldlBus?, object?> Work, TaskCompletionSource<object?> Done);
    /// <summary>
    /// Due is rewritten by the worker thread after each send.
    /// </summary>
    private sealed class KeepAlive { public required byte[][] Frames; public TimeSpan Interval; public DateTime Due; }
}
