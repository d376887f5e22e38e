using System.Reflection;
using BelbeVio.Core;

namespace BelbeVio.Core.Tests;

/// <summary>Frames built with bytes at the data offsets Pids reads.</summary>
internal static class TestFrames
{
    /// <summary>A fresh PcmMain frame (60 data bytes) with the given (offset, value) pairs.</summary>
    public static FrameSet MainFrame(params (int At, byte V)[] bytes) => new() { [StreamId.PcmMain] = Frame(0xF4, 60, bytes) };

    public static byte[] Frame(byte dev, int dataLength, params (int At, byte V)[] bytes)
    {
        var d = new byte[dataLength];
        foreach (var (at, v) in bytes) d[at] = v;
        return Aldl.Build(dev, 0x01, d);
    }

    /// <summary>Marks a stored frame as received 10 s ago (stale), keeping its bytes.</summary>
    public static FrameSet Age(this FrameSet f, StreamId s)
    {
        var received = (DateTimeOffset?[])typeof(FrameSet).GetField("_received", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
        received[(int)s] = DateTimeOffset.UtcNow.AddSeconds(-10);
        return f;
    }

    public static string TempDir()
    {
        var p = Path.Combine(Path.GetTempPath(), "belbevio_test_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(p);
        return p;
    }
}
