/*
 * Unit tests for the self-test and for AldlBus.Transact. SimulatedPcm covers the four combinations
 * of echoing cable and echo-expecting bus, while FakePort replays fixed reply bytes to feed
 * Transact corrupted, missing and noisy replies.
 */
using BelbeVio.Core;

namespace BelbeVio.Core.Tests;

/// <summary>A test double for a cable: every write queues the given reply bytes; reads hand them out at once.</summary>
internal sealed class FakePort(params byte[][] replies) : IAldlPort
{
    private readonly Queue<byte> _rx = new();
    public string Name => "FAKE";
    public int BaudRate => 8192;
    /// <summary>
    /// Every write queues all replies again, so Ask(bad) always gets the corrupted frame back and
    /// Ask() gets nothing.
    /// </summary>
    public void Write(byte[] data) { foreach (var r in replies) foreach (var b in r) _rx.Enqueue(b); }
    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        int n = 0;
        while (n < count && _rx.Count > 0) buffer[offset + n++] = _rx.Dequeue();
        // An empty read waits out the full timeout, as a silent cable would, and then returns 0.
        if (n == 0) Thread.Sleep(timeoutMs);
        return n;
    }
    public void DiscardInput() => _rx.Clear();
    public void SetLines(bool dtr, bool rts) { }
    public void Dispose() { }
}

public class AldlTests
{
    [Fact]
    public void SelfTest_writes_a_passing_report()
    {
        var path = Path.GetTempFileName();
        try
        {
            int fails = SelfTest.Run(path);
            var report = File.ReadAllText(path);
            // The report text is the failure message, so a failing run shows the whole report.
            Assert.True(fails == 0, report);
            Assert.StartsWith("MINDEN TESZT SIKERES", report);
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    [InlineData(false, false)]
    public void Transact_handles_the_echo_both_ways(bool cableEchoes, bool busExpectsEcho)
    {
        // cableEchoes sets whether the simulated cable echoes; busExpectsEcho sets whether the bus
        // waits to skip an echo.
        var bus = new AldlBus(new SimulatedPcm(cableEchoes), busExpectsEcho);
        var log = new List<CommEntry>();
        bus.Log += log.Add;
        var reply = bus.Transact(Streams.Request(StreamId.PcmMain));
        Assert.NotNull(reply);
        Assert.Equal(64, reply.Length);
        Assert.Equal(0x01, reply[2]);
        // The echo is logged (and skipped) whenever it came; a missing expected echo is reported.
        Assert.Equal(cableEchoes, log.Any(e => e.Kind == CommKind.Echo));
        // An Info entry appears only when the bus expected an echo that never came.
        Assert.Equal(busExpectsEcho && !cableEchoes, log.Any(e => e.Kind == CommKind.Info));
    }

    [Fact]
    public void Transact_rejects_garbled_and_missing_replies_and_skips_noise()
    {
        var english = L.English;
        // The previous value is restored in finally, so tests that run later are unaffected.
        L.English = false;
        try
        {
            var good = Aldl.Build(0xF4, 0x01, 0x12);
            var bad = (byte[])good.Clone();
            // Flips bits in the final byte, so the otherwise well-formed frame must be rejected.
            bad[^1] ^= 0x55;
            (byte[]? Reply, List<CommEntry> Log) Ask(params byte[][] replies)
            {
                var bus = new AldlBus(new FakePort(replies), false);
                var log = new List<CommEntry>();
                bus.Log += log.Add;
                // Uses a 200 ms timeout, so the missing-reply case stays short despite FakePort's
                // sleep.
                return (bus.Transact(Aldl.DataRequest(0xF4, 0x01), 200), log);
            }

            var garbled = Ask(bad);
            Assert.Null(garbled.Reply);
            Assert.Equal("Érvénytelen válasz: " + Aldl.Hex(bad), garbled.Log.Last(e => e.Kind == CommKind.Error).Text);

            var missing = Ask();
            Assert.Null(missing.Reply);
            Assert.Equal("Nincs válasz (időtúllépés)", missing.Log.Last().Text);

            // A false start byte (F4 with an invalid length byte) does not hide the frame after it.
            Assert.Equal(good, Ask([0xF4, 0x00], good).Reply);
        }
        finally { L.English = english; }
    }
}
