/*
 * Implements IAldlPort without hardware. Handle answers each Write at once, and the echo and reply
 * bytes are queued with the times they would arrive on an 8192-baud line. Read and DiscardInput
 * release only bytes whose time has passed, so callers see line-like timing. Before building a
 * frame, Handle advances the engine state through Update. Override cells written with mode 4 steer
 * that state until mode 0 clears them or they age out. The queue is touched only inside the one
 * lock.
 */
using System.Diagnostics;

namespace BelbeVio.Core;

/// <summary>
/// The built-in demo car: a simulated 6.5L TD engine and gearbox controller that
/// answers ALDL requests through <see cref="IAldlPort"/>, so the real poller and
/// decoders run unchanged.
/// </summary>
public sealed class SimulatedPcm : IAldlPort
{
    private readonly object _lock = new();
    /// <summary>
    /// Each entry pairs a byte with the time in ms at which Read may release it. Entries are queued
    /// in rising time order, which Read relies on.
    /// </summary>
    private readonly Queue<(double At, byte B)> _rx = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly bool _echo;
    /// <summary>
    /// The fixed seed makes the noise and reply delays repeat for the same sequence of calls.
    /// </summary>
    private readonly Random _rnd = new(6512);

    /// <summary>
    /// About 0.122 ms per byte, counting eight bits per byte at 8192 baud.
    /// </summary>
    private const double ByteMs = 1000.0 / 8192;

    /// <summary>
    /// _lineFreeAt marks the end of the last queued byte, and the next Write starts after it so
    /// replies never overlap.
    /// </summary>
    private double _lineFreeAt, _lastUpdate;
    private double _rpm = 680, _pedal, _speedMph, _coolantC = 18, _transC = 16, _fuelC = 14;
    /// <summary>
    /// _stoppedUntil below zero means no stop hold, and _cycleT is the position in seconds within
    /// the 60 s drive cycle.
    /// </summary>
    private double _boostKpa, _runTime, _cycleT, _stoppedUntil = -1;
    private int _gear = 1;

    // Stored codes the demo ECM reports until they are cleared.
    private readonly List<(int Code, bool Current)> _codes =
    [
        (33, true), (33, false), (35, false), (72, false),
    ];

    // Override cells last written with mode 4; they expire after 5.5 s without a refresh.
    private byte[]? _ovPcm, _ovTcm;
    /// <summary>
    /// Times in ms on the same clock as Now, compared in Update for expiry.
    /// </summary>
    private double _ovPcmAt, _ovTcmAt;
    /// <summary>
    /// Holds -1 while the glow override is off; otherwise it holds the time in seconds when the
    /// glow turned on.
    /// </summary>
    private double _glowOnSince = -1;

    public SimulatedPcm(bool echoingInterface) => _echo = echoingInterface;

    public string Name => L.T("DEMÓ");
    public int BaudRate => 8192;
    private double Now => _clock.Elapsed.TotalMilliseconds;

    public void Write(byte[] data)
    {
        lock (_lock)
        {
            // Sending starts at the later of now and the end of earlier traffic. With echo on, a
            // 5-byte request at 100 ms is echoed at about 100.12 to 100.61 ms.
            double t = Math.Max(Now, _lineFreeAt);
            if (_echo)
            {
                foreach (var b in data)
                {
                    _rx.Enqueue((t += ByteMs, b));
                }
            }
            else
            {
                // Without echo, the request still occupies the line for its length, but none of
                // its bytes are queued.
                t += data.Length * ByteMs;
            }

            var response = Handle(data);
            if (response != null)
            {
                // The reply follows a random gap of 4 ms up to just under 10 ms after the
                // request's last byte.
                t += 4 + _rnd.NextDouble() * 6;
                foreach (var b in response)
                {
                    _rx.Enqueue((t += ByteMs, b));
                }
            }
            _lineFreeAt = t;
        }
    }

    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        // Polls every 2 ms and returns as soon as any due bytes exist, up to count of them. It
        // never waits to fill the buffer and returns 0 once the timeout passes.
        double deadline = Now + timeoutMs;
        while (true)
        {
            lock (_lock)
            {
                int n = 0;
                // Only the head is checked, which works because _rx is kept in time order.
                while (n < count && _rx.Count > 0 && _rx.Peek().At <= Now)
                {
                    buffer[offset + n++] = _rx.Dequeue().B;
                }
                if (n > 0)
                {
                    return n;
                }
            }
            if (Now >= deadline)
            {
                return 0;
            }
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Drops only bytes already due; a reply still in flight stays queued and arrives later.
    /// </summary>
    public void DiscardInput()
    {
        lock (_lock)
        {
            while (_rx.Count > 0 && _rx.Peek().At <= Now)
            {
                _rx.Dequeue();
            }
        }
    }

    public void SetLines(bool dtr, bool rts)
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Returns the bytes to queue as the reply, or null for silence.
    /// </summary>
    private byte[]? Handle(byte[] req)
    {
        // An invalid or short request is sent back as if echoed when echo is off; with echo on, it
        // gets nothing more.
        if (!Aldl.IsValid(req) || req.Length < 4)
        {
            return _echo ? null : req;
        }
        byte device = req[0], mode = req[2];
        if (device != Aldl.Pcm && device != Aldl.Tcm)
        {
            return null;
        }
        // State advances only when a request is handled, so the physics steps as often as the
        // caller polls.
        Update();

        switch (mode)
        {
            // Mode 0 drops the addressed device's override cells and acknowledges with an empty
            // frame.
            case 0:
                if (device == Aldl.Pcm)
                {
                    _ovPcm = null;
                }
                else
                {
                    _ovTcm = null;
                }
                return Aldl.Build(device, 0, Array.Empty<byte>());
            case 1:
                // req[3] picks the frame: 0 returns DTCs from the PCM or the gear frame from the
                // TCM, while 1 and 2 are PCM-only, and anything else gets no reply.
                return req[3] switch
                {
                    0 when device == Aldl.Pcm => DtcFrame(),
                    0 when device == Aldl.Tcm => TcmFrame(),
                    1 when device == Aldl.Pcm => MainFrame(),
                    2 when device == Aldl.Pcm => AuxFrame(),
                    _ => null,
                };
            case 2:
                // The start address is req[3] high and req[4] low; for example, 0x20 and 0x00 give
                // 8192.
                return MemoryFrame((req[3] << 8) | req[4]);
            case 4:
            {
                // Cells are the bytes after the mode byte up to, but not including, the last byte,
                // so Ov(i) reads cells[i].
                var cells = req.Skip(3).Take(req.Length - 4).ToArray();
                // All-zero cells count as disarmed and clear the overrides, while the timestamp is
                // refreshed either way.
                bool armed = cells.Any(b => b != 0);
                if (device == Aldl.Pcm)
                {
                    _ovPcm = armed ? cells : null;
                    _ovPcmAt = Now;
                }
                else
                {
                    _ovTcm = armed ? cells : null;
                    _ovTcmAt = Now;
                }
                return Aldl.Build(device, 4, Array.Empty<byte>());
            }
            case 10:
                // Clears current and stored codes alike, whichever of the two devices is
                // addressed.
                _codes.Clear();
                return Aldl.Build(device, 10, Array.Empty<byte>());
            default:
                return null;
        }
    }

    // ---- physics -------------------------------------------------------------

    private byte Ov(int i) => _ovPcm != null && i < _ovPcm.Length ? _ovPcm[i] : (byte)0;
    /// <summary>
    /// Discrete tests a bit of cell 0 and DiscreteValue the same bit of cell 1, and callers use
    /// them as a pair. For example, mask 4 set in cell 0 and clear in cell 1 is the braking hold.
    /// </summary>
    private bool Discrete(int mask) => (Ov(0) & mask) != 0;
    private bool DiscreteValue(int mask) => (Ov(1) & mask) != 0;

    private void Update()
    {
        double t = Now / 1000.0;
        // The first call, or a long gap between requests, advances the model by at most 0.5 s, so
        // values do not jump.
        double dt = Math.Clamp(t - _lastUpdate, 0, 0.5);
        _lastUpdate = t;
        if (_ovPcm != null && Now - _ovPcmAt > 5500)
        {
            _ovPcm = null;
        }
        if (_ovTcm != null && Now - _ovTcmAt > 5500)
        {
            _ovTcm = null;
        }

        // Discrete bit 4 forced off holds the car stopped; bit 1 forced on is the glow.
        bool braking = Discrete(4) && !DiscreteValue(4);
        bool glow = Discrete(1) && DiscreteValue(1);
        if (glow && _glowOnSince < 0)
        {
            _glowOnSince = t;
        }
        if (!glow)
        {
            _glowOnSince = -1;
        }

        // Drive profile over a 60 s cycle: idle, accelerate, cruise, pull, coast.
        _cycleT = (_cycleT + dt) % 60;
        double throttle = _cycleT switch
        {
            < 14 => 0,
            < 22 => 0.55,
            < 40 => 0.28,
            < 46 => 0.75,
            _ => 0,
        };

        // Braking pushes _stoppedUntil forward on each request, so the car stays stopped for 3 s
        // after the override lifts.
        bool stopped = braking || t < _stoppedUntil;
        if (braking)
        {
            _stoppedUntil = t + 3;
        }
        // Throttle is zeroed by a commanded idle (cell 6 bit 1 with a nonzero cell 7), by cell 6
        // bit 8, or while stopped.
        if ((Ov(6) & 1) != 0 && Ov(7) != 0 || (_ovPcm != null && (Ov(6) & 8) != 0) || stopped)
        {
            throttle = 0;
        }
        // The pedal closes the gap at 2.5 per second; for example, dt 0.2 halves it, taking the
        // pedal from 0 to 0.275 when the target is 0.55.
        _pedal += (throttle - _pedal) * Math.Min(1, dt * 2.5);

        // Override cells 6/7 command the idle speed.
        double selectedRpm = (Ov(6) & 1) != 0 && Ov(7) != 0 ? Ov(7) * 18.75 : 680;
        // With no idle override and pedal 0.28, the target is 680 + 840 = 1520 rpm; a cell 7 of 40
        // lifts the base to 750.
        double target = stopped ? 0 : selectedRpm + _pedal * 3000;
        if ((Ov(6) & 8) != 0)
        {
            byte cylinder = Ov(9);
            // Only cylinders 1 to 8 in cell 9 lower the target by 35; other values with bit 8 set
            // still zero the throttle.
            if (cylinder is >= 1 and <= 8)
            {
                target -= 35; // injection cut
            }
        }
        // rpm follows the target at a rate of 3 per second, or 1.5 while stopped, and snaps to 0
        // below 30 during a stop.
        _rpm += (target - _rpm) * Math.Min(1, dt * (stopped ? 1.5 : 3.0));
        if (_rpm < 30 && stopped)
        {
            _rpm = 0;
        }
        if (!stopped)
        {
            _runTime += dt;
        }

        // Speed tends slowly toward pedal × 120, and the gear comes from speed alone; for example,
        // 30 mph selects 3rd.
        _speedMph += ((stopped ? 0 : _pedal * 120) - _speedMph) * Math.Min(1, dt * 0.35);
        _gear = _speedMph switch
        {
            < 12 => 1,
            < 25 => 2,
            < 42 => 3,
            _ => 4,
        };

        // Boost follows rpm and pedal; override cell 5 scales it when enabled.
        bool readback = (Ov(4) & 8) != 0;
        // Boost builds above 1100 rpm; 2200 rpm at pedal 0.6 targets 0.5 × 95 × 1.0 = 47.5. With
        // cell 4 bit 8 set, cell 5 scales it between 0.4 and 1.3.
        double boostTarget = Math.Max(0, (_rpm - 1100) / 2200) * 95 * (0.4 + _pedal);
        if (readback)
        {
            boostTarget *= 0.4 + Ov(5) / 255.0 * 0.9;
        }
        _boostKpa += (boostTarget - _boostKpa) * Math.Min(1, dt * 1.8);

        // Temperatures (slow drift toward warm operating point).
        if (!stopped)
        {
            // Temperatures change only while not stopped, drifting toward 88, 82 and 38; more
            // pedal speeds up the coolant and transmission rates.
            _coolantC += (88 - _coolantC) * dt * 0.012 * (1 + _pedal * 2);
            _transC += (82 - _transC) * dt * 0.006 * (1 + _pedal * 2);
            _fuelC += (38 - _fuelC) * dt * 0.004;
        }
    }

    private double Noise(double amp) => (_rnd.NextDouble() * 2 - 1) * amp;
    /// <summary>
    /// Rounds, then clamps, so out-of-range values saturate at 0 or 255 rather than wrapping.
    /// </summary>
    private static byte B(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);

    private static void W(byte[] d, int lowIndex, double v)
    {
        // Stores the high byte at lowIndex - 1. Negative values become two's complement (for
        // example, -5 becomes 0xFFFB), and anything above 65535 saturates.
        int raw = Math.Clamp((int)Math.Round(v), -32768, 65535) & 0xFFFF;
        d[lowIndex - 1] = (byte)(raw >> 8);
        d[lowIndex] = (byte)raw;
    }

    /// <summary>
    /// Returns the index of the closest entry among 256, keeping the first on ties, so the table
    /// needs at least 256 entries.
    /// </summary>
    private static byte Inverse(double[] table, double c)
    {
        int best = 0;
        for (int i = 1; i < 256; i++)
        {
            if (Math.Abs(table[i] - c) < Math.Abs(table[best] - c))
            {
                best = i;
            }
        }
        return (byte)best;
    }

    // ---- frame assembly ------------------------------------------------------

    private static byte[] Frame(byte dev, byte[] data) => Aldl.Build(dev, 1, data);

    /// <summary>
    /// Fills a 60-byte block from the current state and the PCM override cells; bytes not assigned
    /// stay zero.
    /// </summary>
    private byte[] MainFrame()
    {
        var d = new byte[60];
        bool glowActive = Discrete(1) && DiscreteValue(1);
        bool running = _rpm > 300;
        bool warm = _coolantC > 50;
        // Indicated boost: taken from override cell 5 when enabled, else simulated.
        double indicated = (Ov(4) & 1) != 0
            ? (255 - Ov(5)) / 2.55
            : (running && _pedal < 0.35) & warm ? 38 + Noise(3) : 0;
        // With cell 4 bit 8 set, cell 5 = 128 gives about 50.2; otherwise the value tracks
        // simulated boost, clamped to 0 to 90.
        double commandedBoost = (Ov(4) & 8) != 0 ? Ov(5) / 2.55 : Math.Clamp(20 + _boostKpa * 0.5, 0, 90);
        double delta = running ? 9 + _pedal * 55 + Noise(0.4) : 0;
        double relief = running ? 3.5 + _pedal * 9 + (_rpm - 700) / 600 : 0;
        bool verifyInvalid = (Ov(6) & 64) != 0;
        bool intrusive = (Ov(6) & 2) != 0;

        // Coolant is encoded against the cold or the warm table, switching at 50.
        d[1] = Inverse(warm ? TempTables.Coolant1 : TempTables.Coolant0, _coolantC + Noise(0.2));
        d[2] = B((running ? 13.9 : 12.4) * 10 + Noise(1));
        d[3] = B((97 + _boostKpa) / 1.36);
        d[8] = 0b1111_1100;
        // The gear sets bit 16 in 1st, nothing in 2nd, bit 32 in 3rd, and both in 4th, while bit
        // 128 is always set.
        d[12] = (byte)(
            (glowActive ? 1 : 0)
            | (running ? 2 : 0)
            | (Discrete(16) && DiscreteValue(16) ? 4 : 0)
            | (Discrete(2) && DiscreteValue(2) ? 8 : 0)
            | (_gear is 1 or 4 ? 0b10000 : 0)
            | (_gear >= 3 ? 0b100000 : 0)
            | 0b10000000);
        d[17] = B(running ? (indicated > 0 ? 40 : 0) / 0.5 : 0);
        d[18] = B(commandedBoost * 2.56);
        d[19] = B(delta / 0.3125);
        d[21] = B(_speedMph / 0.5);
        d[23] = B(glowActive ? 120 + Noise(2) : 0);
        d[25] = (byte)(_gear == 4 && _pedal < 0.5 ? 0x42 : 0x02);
        d[26] = B((0.45 + 4 * _pedal) * 255 / 5);
        d[27] = B(256 - (4.55 - 4 * _pedal) * 255 / 5);
        d[28] = B(256 - (0.5 + 2 * _pedal) * 255 / 5);
        d[29] = B(_pedal * 100 * 2.56);
        d[31] = B(running ? (indicated > 0 ? 38 + Noise(1.5) : 4) / 0.5 : 0);
        d[32] = Inverse(TempTables.Fuel, _fuelC);
        d[33] = B(glowActive ? 118 + Noise(2) : 0);
        d[34] = Inverse(TempTables.IntakeAir, 24 + _boostKpa * 0.12);
        d[35] = (byte)((warm ? 1 : 0) | (_transC > 50 ? 2 : 0) | 0b110000);
        d[36] = 0x01;
        d[37] = B(((Ov(6) & 1) != 0 && Ov(7) != 0 ? Ov(7) * 18.75 : 680) / 18.75);
        d[38] = B(_rpm / 18.75 + (running ? Noise(0.4) : 0));
        d[41] = (byte)(_speedMph < 0.5 && _pedal < 0.05 ? 0x40 : 0x08);
        // Counts only codes flagged current, so mode 10 brings it to 0.
        d[42] = (byte)_codes.Count(c => c.Current);
        d[43] = (byte)(_pedal < 0.02 && _speedMph > 3 ? 1 : 0);
        W(d, 45, 11116);
        d[46] = 0x07;
        d[47] = B(relief * 10);
        d[48] = B((relief + (intrusive ? 0 : Noise(0.25))) * 10);
        W(d, 50, (relief + Noise(0.2)) / 0.088);
        d[51] = B(indicated * 2.56);
        W(d, 53, running ? (0.9 + delta * 0.045) / 0.005 : 0);
        W(d, 55, (verifyInvalid ? 0.35 + Noise(0.05) : 0.62) / 0.088);
        // Run time in tenths of a second; W saturates at 65535, about 109 minutes.
        W(d, 57, _runTime * 10);
        return Frame(Aldl.Pcm, d);
    }

    /// <summary>
    /// A 30-byte frame made mostly of constants, with a few bytes that depend on running and pedal.
    /// </summary>
    private byte[] AuxFrame()
    {
        var d = new byte[30];
        bool running = _rpm > 300;
        d[9] = B(250.92);
        d[13] = 0;
        d[14] = B(running ? 198.4 : 0);
        d[15] = B(running ? (6 + _pedal * 60) / 0.375 : 0);
        d[16] = B(running ? 76.8 * 0.367 : 0);
        d[24] = (byte)(_gear == 4 && _pedal < 0.5 ? 0b10101 : 0b10000);
        return Frame(Aldl.Pcm, d);
    }

    private byte[] TcmFrame()
    {
        var d = new byte[60];
        var ratios = new[] { 2.48, 1.48, 1.00, 0.75 };
        int gear = _gear;
        if (_ovTcm != null && (_ovTcm[2] & 0x03) != 0)
        {
            // Cell 3 low bits map 1→1st, 0→2nd, 2→3rd, 3→4th, which keeps gear within 1–4 for the
            // ratio lookup.
            gear = (_ovTcm[3] & 0x03) switch { 1 => 1, 0 => 2, 2 => 3, _ => 4 };
        }
        // At 40 mph in 3rd, turbine and output rpm are both 1060, since the ratio is 1.00.
        double turbineRpm = _speedMph * 26.5;
        double outputRpm = turbineRpm * ratios[gear - 1];
        // Lockup comes from 4th gear with pedal under 0.5, or from cell 4 bit 2 with cell 5 above
        // 50; it replaces slip with small noise.
        bool lockup = (gear == 4 && _pedal < 0.5) || (_ovTcm != null && (_ovTcm[4] & 0b10) != 0 && _ovTcm[5] > 50);
        double slip = _rpm - outputRpm;
        if (lockup)
        {
            slip = Noise(6);
        }
        d[16] = B(40 + _pedal * 90);
        // Line pressure is fixed at 0.70 by TCM cell 2 bit 8; otherwise it follows the pedal.
        double line = _ovTcm != null && (_ovTcm[2] & 0x08) != 0 ? 0.70 : 0.45 + _pedal * 0.40;
        d[17] = B(line * 51.2);
        d[18] = B((line + Noise(0.01)) * 51.2);
        d[19] = B((30 + line * 50) * 2.56);
        d[21] = B((_rpm > 300 ? 13.9 : 12.4) * 10 + Noise(1));
        W(d, 23, (lockup ? 96 : 0) * 655.36);
        W(d, 25, (ratios[gear - 1] + Noise(0.005)) * 16384);
        // Stored zero-based, so 1st gear is 0.
        d[26] = (byte)(gear - 1);
        d[29] = B(2.4);
        d[30] = B(3.6);
        // Slip can be negative, and W keeps it as two's complement.
        W(d, 32, slip * 8);
        d[33] = B(19.2);
        d[34] = B(24.8);
        W(d, 39, 3889);
        d[40] = B(gear <= 2 ? 76.8 : 0);
        // For example, 82 becomes 179.6 after the Fahrenheit conversion, then 219.6 / 1.35 rounds
        // to 163.
        d[44] = B(((_transC * 1.8 + 32) + 40) / 1.35);
        W(d, 51, outputRpm * 8);
        W(d, 53, outputRpm * 8);
        W(d, 58, turbineRpm * 8);
        return Frame(Aldl.Tcm, d);
    }

    /// <summary>
    /// Frame computes its checksum before Dtcs.Encode writes into the data, so the last byte is
    /// recomputed afterwards.
    /// </summary>
    private byte[] DtcFrame()
    {
        var f = Frame(Aldl.Pcm, new byte[24]);
        Dtcs.Encode(f, _codes);
        f[^1] = Aldl.Checksum(f.AsSpan(0, f.Length - 1));
        return f;
    }

    /// <summary>Memory read: addresses below 0x2000 read as zeros, the top of the
    /// address space alternates, the rest is noise seeded by the address.</summary>
    private static byte[] MemoryFrame(int addr)
    {
        var data = new byte[64];
        // Seeded by the start address, so reads from the same address repeat, but overlapping
        // reads from different starts disagree.
        var noise = new Random(addr * 7919 + 13);
        for (int i = 0; i < 64; i++)
        {
            int at = addr + i;
            // For example, start 8160 gives 32 zeros then 32 noise bytes; the top 64 addresses
            // alternate 0 and 1 by parity.
            data[i] = at < 8192 ? (byte)0
                : at >= 65472 ? (byte)(at & 1)
                : (byte)noise.Next(256);
        }
        // Only a start of exactly 8192 overwrites the first bytes with the fixed ASCII text.
        if (addr == 8192)
        {
            "6.5L TD SYMEREXScan demo ROM 1995 "u8.ToArray().CopyTo(data, 0);
        }
        return Aldl.Build(Aldl.Pcm, 2, data);
    }
}
