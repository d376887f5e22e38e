/*
 * Checks ScanService against a simulated PCM and a port that never answers. It covers one-off jobs
 * through Run, frames delivered by polling, repeated keep-alive sends and the link-trouble event.
 * Events complete TaskCompletionSources that the tests await, each with a five-second limit. Every
 * test disposes its service at the end.
 */
using BelbeVio.Core;

namespace BelbeVio.Core.Tests;

public class ScanTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Run_returns_the_job_result_and_faults_without_a_bus()
    {
        using var scan = new ScanService();
        // Run faults until a bus has been attached.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scan.Run(b => 1));
        await scan.Attach(new SimulatedPcm(true), true);
        // The job's return value is passed back through Run; here it is the reply to the
        // return-to-normal frame.
        Assert.Equal(Aldl.ReturnToNormal(), await scan.Run(b => b.Transact(Aldl.ReturnToNormal())));
    }

    [Fact]
    public async Task Polling_delivers_wanted_frames()
    {
        using var scan = new ScanService();
        // Continuations run asynchronously, so the test does not resume on the thread that raised
        // FrameReceived.
        var got = new TaskCompletionSource<(StreamId, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        scan.FrameReceived += (s, f) => got.TrySetResult((s, f.Length));
        await scan.Attach(new SimulatedPcm(true), true);
        scan.SetWanted(StreamId.PcmMain);
        // 64 is the whole frame length for PcmMain, its data plus framing bytes.
        Assert.Equal((StreamId.PcmMain, 64), await got.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task KeepAlive_repeats_until_stopped()
    {
        using var scan = new ScanService();
        var hex = Aldl.Hex(Aldl.ReturnToNormal());
        int sent = 0;
        scan.CommLog += e => { if (e.Kind == CommKind.Tx && e.Text == hex) Interlocked.Increment(ref sent); };
        await scan.Attach(new SimulatedPcm(true), true);
        // At a 100 ms interval, 800 ms allows about eight sends, and the test asks for at least
        // three to leave room for slow timers.
        scan.StartKeepAlive("idle", TimeSpan.FromMilliseconds(100), Aldl.ReturnToNormal());
        await Task.Delay(800);
        Assert.True(Volatile.Read(ref sent) >= 3, $"{sent} keep-alive frames");
        scan.StopKeepAlive("idle");
        Assert.False(scan.HasKeepAlive);
        await Task.Delay(350); // a send already under way may still finish
        // After the 350 ms grace period, the count must not grow over the next 500 ms.
        int stopped = Volatile.Read(ref sent);
        await Task.Delay(500);
        Assert.Equal(stopped, Volatile.Read(ref sent));
    }

    [Fact]
    public async Task LinkTrouble_after_five_failed_polls()
    {
        using var scan = new ScanService();
        var trouble = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        scan.LinkTrouble += t => trouble.TrySetResult(t);
        // Five polls timing out at 600 ms each take about 3 s, within the 5 s Wait.
        await scan.Attach(new FakePort(), false); // never answers: each poll times out after 600 ms
        scan.SetWanted(StreamId.PcmMain);
        Assert.True(await trouble.Task.WaitAsync(Wait));
    }
}
