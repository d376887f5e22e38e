/*
 * Builds ALDL frames through the TestFrames helpers and checks how the core decodes them:
 * trouble-code bits, sensor values in metric and imperial units, missing bytes, reference bands
 * and drive-step rules. Each test fills a FrameSet with chosen (offset, value) bytes. It then
 * calls Dtcs, Pids, ReferenceRanges or DriveSteps directly and compares the results with values
 * worked out by hand. Stale frames, made with Age, check that old data gives no band and no
 * drive-step match.
 */
using BelbeVio.Core;
using static BelbeVio.Core.Tests.TestFrames;

namespace BelbeVio.Core.Tests;

public class DecodeTests
{
    private const StreamId P = StreamId.PcmMain;
    /// <summary>
    /// Looks the PID up by its string ID and lets it compute from the frame set, so a null result
    /// means the bytes it needs are absent.
    /// </summary>
    private static double? V(string id, FrameSet f, bool metric = true) => Pids.ById[id].Compute(f, metric);

    [Fact]
    public void Dtcs_encode_and_decode_bit_rules()
    {
        // A device 0xF4, mode 0x01 frame with 24 zero data bytes, long enough to hold the
        // current-code bytes ten bytes after the stored ones.
        var f = Aldl.Build(0xF4, 0x01, new byte[24]);
        Dtcs.Encode(f, [(33, true), (33, false), (13, false)]);
        // Code 33 is row 2 bit 5: stored in byte 6, current 10 bytes later; code 13 is row 0 bit 7.
        Assert.Equal([0x80, 0x20, 0x20], new[] { f[4], f[6], f[16] });
        f[13] |= 1; // the empty slot is never reported
        // Decode lists stored codes in ascending order first and then the current ones, which the
        // lambda marks with "*".
        Assert.Equal(["13", "33", "*33"], Dtcs.Decode(f).Select(h => (h.Current ? "*" : "") + h.Info.Code));
        // A short frame is read up to its last byte before the checksum only.
        Assert.Equal([13, 33], Dtcs.Decode(f[..8]).Select(h => h.Info.Code));
        // With seven bytes, byte 6 becomes the checksum, so row 2 is not read and only code 13 in
        // byte 4 is left.
        Assert.Equal([13], Dtcs.Decode(f[..7]).Select(h => h.Info.Code));
    }

    [Fact]
    public void Pids_decode_metric_and_imperial()
    {
        // rpm byte 36 × 18.75 = 675; speed byte 120 × 0.5 = 60 mph; coolant byte 16 with bit 0 of
        // byte 35 set gives 86 °C; bytes 49 and 50 (0xFF, 0xFE) form the signed word −2.
        var f = MainFrame((38, 36), (3, 74), (21, 120), (1, 16), (35, 1), (49, 0xFF), (50, 0xFE));
        // The TCM stream comes from device 0xF5; byte 44 is its temperature and byte 16 a pressure
        // read in PSI.
        f[StreamId.Tcm] = Frame(0xF5, 60, (44, 163), (16, 20));
        Assert.Equal(675, V("1-38", f));
        // Byte 74 gives 100.64 kPa, which is 1.36 per step; the imperial value is the same times
        // 0.14504 PSI per kPa.
        Assert.Equal(100.64, V("1-3", f)!.Value, 6);
        Assert.Equal(100.64 * 0.14504, V("1-3", f, false)!.Value, 6);
        Assert.Equal(60 * 1.609, V("1-21", f)!.Value, 6);
        Assert.Equal(60, V("1-21", f, false));
        Assert.Equal(86.0, V("1-1", f));
        Assert.Equal(86.0 * 1.8 + 32, V("1-1", f, false)!.Value, 6);
        // The TCM temperature is native Fahrenheit (163 × 1.35 − 40); metric divides (°F − 32) by
        // 1.8, and the −40 and −32 fold into −72.
        Assert.Equal(163 * 1.35 - 40, V("3-44", f, false)!.Value, 6);
        Assert.Equal((163 * 1.35 - 72) / 1.8, V("3-44", f)!.Value, 6);
        Assert.Equal(20, V("3-16", f, false));
        Assert.Equal(20 / 0.14504, V("3-16", f)!.Value, 6);
        Assert.Equal(-2 * 0.088, V("1-50", f)!.Value, 6); // signed 16 bit
        // Byte 35 bit 0 selects the coolant table.
        Assert.Equal(151.3, V("1-1", MainFrame((1, 16))));
    }

    [Fact]
    public void Missing_bytes_give_no_value()
    {
        // Ten data bytes, so offsets 0 to 9 are readable and offset 10 is the checksum.
        var f = new FrameSet { [P] = Frame(0xF4, 10) }; // data 0..9, then the checksum
        Assert.Equal(0, f.B(P, 9));
        Assert.Null(f.B(P, 10));  // the checksum is not data
        // A word at offset 10 needs bytes 10 and 11, and neither is data.
        Assert.Null(f.W(P, 10));
        // 1-8 reads byte 8, which is inside the short frame, while 1-38 needs byte 38.
        Assert.NotNull(V("1-8", f));
        Assert.Null(V("1-38", f));
        Assert.Null(V("1-17", f, false)); // no PSI from a missing kPa
        Assert.Null(V("1-1", new FrameSet()));
    }

    [Fact]
    public void Reference_bands_configured_converted_dropped_and_gated()
    {
        // Default options give a warm-engine coolant band of 80 to 105 °C, which in Fahrenheit is
        // 80 × 1.8 + 32 = 176 to 105 × 1.8 + 32 = 221.
        var opt = new ReferenceOptions();
        var warm = MainFrame((38, 36), (1, 16), (35, 1));
        Assert.Equal((80, 105), Band("1-1", warm, opt));
        Assert.Equal((176, 221), Band("1-1", warm, opt, metric: false));
        // While an active test runs no reference band is returned.
        Assert.Null(ReferenceRanges.Get("1-1", warm, true, opt, activeTest: true));
        Assert.Null(ReferenceRanges.Get("1-1", MainFrame((38, 36), (1, 16), (35, 1)).Age(P), true, opt, false));
        // Once the high limit equals the low one, the band is dropped instead of being shown as a
        // single point.
        opt.CoolantHigh = opt.CoolantLow;
        Assert.Null(ReferenceRanges.Get("1-1", warm, true, opt, false));
    }

    [Fact]
    public void Reference_tracking_band_is_floored_at_zero()
    {
        var opt = new ReferenceOptions { TimingTolerance = 2 };
        // Tolerance 2 around the desired 1.0° gives −1 to 3, and the low end is raised to 0.
        var b = Band("1-48", MainFrame((38, 36), (47, 10)), opt); // desired 1.0°
        Assert.Equal(0, b!.Value.Low);
        Assert.Equal(3, b.Value.High, 6);
        Assert.Null(Band("1-48", MainFrame((47, 10)), opt)); // engine not running
    }

    [Fact]
    public void Reference_boost_band_blends_load_and_rpm()
    {
        var opt = new ReferenceOptions();
        // 1350 1/min (rpm blend 0.5), pedal 60 % (load blend 1), 16 km/h, BARO byte 250.
        var f = MainFrame((38, 72), (29, 154), (21, 20), (8, 250));
        // The absolute pressure band 1-3 is the boost band shifted up by this barometric reading.
        double baro = V("1-8", f)!.Value;
        Assert.Equal((10, 52.5), Round(Band("1-0", f, opt)));
        Assert.Equal(Round((10 + baro, 52.5 + baro)), Round(Band("1-3", f, opt)));
        Assert.Equal(Round((10 * 0.14504, 52.5 * 0.14504)), Round(Band("1-0", f, opt, metric: false)));
        // Standing still the blend is 0: the idle band.
        Assert.Equal((0, 15), Band("1-0", MainFrame((38, 72), (29, 154), (8, 250)), opt));
    }

    /// <summary>
    /// Rows pair conditions with outcomes: cruise at 32.2 km/h matches only with a previous speed
    /// close to it (32, not 29 or none), acceleration needs a rising trend of 1, and finish_idle
    /// fails at pedal byte 51.
    /// </summary>
    [Theory]
    [InlineData("key_on", 0, 0, 0, false, double.NaN, 0, true)]
    [InlineData("key_on", 36, 0, 0, false, double.NaN, 0, false)]
    [InlineData("start", 36, 0, 0, false, double.NaN, 0, true)]
    [InlineData("warmup", 36, 0, 0, false, double.NaN, 0, false)]
    [InlineData("warmup", 36, 0, 0, true, double.NaN, 0, true)]
    [InlineData("idle", 36, 0, 0, true, double.NaN, 0, true)]
    [InlineData("idle", 36, 0, 0, false, double.NaN, 0, false)]
    [InlineData("finish_idle", 36, 0, 0, false, double.NaN, 0, true)]
    [InlineData("finish_idle", 36, 0, 51, false, double.NaN, 0, false)]
    [InlineData("cruise", 80, 40, 51, false, double.NaN, 0, false)]
    [InlineData("cruise", 80, 40, 51, false, 32, 0, true)]
    [InlineData("cruise", 80, 40, 51, false, 29, 0, false)]
    [InlineData("acceleration", 80, 40, 77, false, double.NaN, 0, false)]
    [InlineData("acceleration", 80, 40, 77, false, double.NaN, 1, true)]
    [InlineData("coast", 80, 40, 0, false, double.NaN, 0, true)]
    [InlineData("park", 36, 0, 0, true, double.NaN, 0, false)]
    public void Drive_step_rules(string key, byte rpm, byte speed, byte pedal, bool warm, double previous, double trend, bool expected)
    {
        // rpm byte × 18.75, speed byte × 0.5 mph (40 → 32.2 km/h), pedal byte / 2.56 %; warm = 86 °C, else −39.5 °C.
        var f = MainFrame((38, rpm), (21, speed), (29, pedal), (1, warm ? (byte)16 : (byte)255), (35, 1));
        // NaN in the inline data stands for "no previous value", since attribute arguments cannot
        // be null doubles.
        Assert.Equal(expected, DriveSteps.Matches(key, f, double.IsNaN(previous) ? null : previous, trend));
    }

    [Fact]
    public void Drive_steps_never_match_a_stale_frame()
    {
        var f = MainFrame((38, 36), (1, 16), (35, 1)).Age(P);
        // Every step is tried with previous 0 and trend 1, and none may match while the PcmMain
        // frame is ten seconds old.
        Assert.All(DriveSteps.Create(), s => Assert.False(DriveSteps.Matches(s.Key, f, 0, 1)));
    }

    /// <summary>
    /// Calls ReferenceRanges.Get with activeTest false and keeps only Low and High.
    /// </summary>
    private static (double Low, double High)? Band(string id, FrameSet f, ReferenceOptions o, bool metric = true)
        => ReferenceRanges.Get(id, f, metric, o, false) is { } b ? (b.Low, b.High) : null;

    /// <summary>
    /// Rounds both ends to six places so that blended floating-point limits compare exactly.
    /// </summary>
    private static (double, double)? Round((double Low, double High)? b) => b is { } v ? (Math.Round(v.Low, 6), Math.Round(v.High, 6)) : null;
}
