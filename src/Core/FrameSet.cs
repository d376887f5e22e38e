using System;

namespace BelbeVio.Core;

/// <summary>Az egyes adatfolyamok legutóbbi keretei, érkezési idővel.</summary>
public sealed class FrameSet
{
    /// <summary>
    /// Indexed by (int)StreamId, so stream values must fall in 0 to 3.
    /// </summary>
    private readonly byte[][] _frames = new byte[4][];

    /// <summary>Mikor jött a legfrissebb keret ehhez a csatornához.</summary>
    public DateTimeOffset? ReceivedAt(StreamId stream) => _received[(int)stream];

    /// <summary>Hány másodperce jött utoljára keret erről a csatornáról.</summary>
    public double? AgeSeconds(StreamId stream)
    {
        var t = _received[(int)stream];
        // Clamped so that a stored time later than now gives 0 rather than a negative age.
        return t is null ? null : Math.Max(0, (DateTimeOffset.UtcNow - t.Value).TotalSeconds);
    }

    /// <summary>Friss-e a keret (ne számoljon régit új adatként).</summary>
    public bool IsFresh(StreamId stream) => AgeSeconds(stream) is { } a && a < 3;

    private readonly DateTimeOffset?[] _received = new DateTimeOffset?[4];

    public byte[]? this[StreamId s]
    {
        get => _frames[(int)s];
        set
        {
            _frames[(int)s] = value;
            // Storing null also clears the time. Storing any frame, even the same array, refreshes
            // it.
            _received[(int)s] = value is null ? null : DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// The frame arrays are shared with the original, not copied.
    /// </summary>
    public FrameSet Clone()
    {
        var c = new FrameSet();
        for (int i = 0; i < _frames.Length; i++)
        {
            c._frames[i]   = _frames[i];
            c._received[i] = _received[i];
        }
        return c;
    }

    public int? B(StreamId s, int index)
    {
        // Az adatbájtok a 3. pozíciótól kezdődnek; az utolsó bájt (ellenőrző összeg) nem adat.
        var f = _frames[(int)s];
        // For a 10-byte frame, data indexes 0 to 5 map to bytes 3 to 8; index 6 would reach the
        // checksum and gives null.
        var i = index + 3;          // az első 3 bájt a fejléc
        return f is null || i >= f.Length - 1 ? null : f[i];
    }

    public int? W(StreamId s, int index)
    {
        // Big-endian: index is the low byte and index - 1 the high byte, so 0x12 and 0x34 give
        // 0x1234 = 4660.
        var hi = B(s, index - 1);
        var lo = B(s, index);
        return hi is null || lo is null ? null : hi.Value << 8 | lo.Value;
    }

    /// <summary>
    /// Reinterprets the 16 bits as signed, so 0xFFFE gives -2.
    /// </summary>
    public int? SW(StreamId s, int index) => W(s, index) is { } v ? unchecked((short)v) : null;

    /// <param name="bit">0..7, a 0 a legalacsonyabb helyiértékű bit</param>
    public bool? Bit(StreamId s, int index, int bit)
    {
        var b = B(s, index);
        // For example, byte 0x05 with bit 2 gives true.
        return b is null ? null : ((b.Value >> bit) & 1) == 1;
    }
}
