using System.Globalization;
using System.Text;

namespace BelbeVio.Core;

/// <summary>GM ALDL keret képzése és ellenőrzése.</summary>
public static class Aldl
{
    public const byte Pcm = 244;     // 0xF4
    public const byte Tcm = 245;     // 0xF5
    /// <summary>
    /// The length byte is this base plus the frame length minus 3: 0x56 means a 4-byte frame, 0x64
    /// an 18-byte one.
    /// </summary>
    public const byte LengthBase = 85;  // 0x55

    /// <summary>Ellenőrzőösszeg: a keret bájtjainak összege kettes komplemensben 0.</summary>
    public static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        // The sum is kept in an int, then negated to its low byte, so frame plus checksum adds up
        // to a multiple of 256. Example: F4 56 00 sums to 330, the checksum is 0xB6 (182), and 330
        // + 182 = 512.
        int sum = 0;
        foreach (byte b in bytes) sum += b;
        return unchecked((byte)(-sum));
    }

    /// <summary>Helyes keret: az utolsó bájttal együtt a teljes összeg 0 (PROTOCOL.md 4.4).</summary>
    public static bool IsValid(ReadOnlySpan<byte> frame)
    {
        // Device, length and checksum are the least a frame holds.
        if (frame.Length < 3) return false;
        int sum = 0;
        foreach (byte b in frame) sum += b;
        return (sum & 0xFF) == 0;
    }

    /// <summary>A teljes keretméret a length bájtból (= length + 3), vagy null.</summary>
    public static int? FrameLength(byte lengthByte)
        => lengthByte < LengthBase ? null : lengthByte - LengthBase + 3;

    public static byte[] Build(byte device, byte mode, params byte[] data)
    {
        var f = new byte[data.Length + 4];
        f[0] = device;
        // 86 + data count equals LengthBase + total length − 3, so FrameLength reads this back as
        // data.Length + 4.
        f[1] = (byte)(86 + data.Length);
        f[2] = mode;
        data.CopyTo(f, 3);
        f[^1] = Checksum(f.AsSpan(0, f.Length - 1));
        return f;
    }

    /// <summary>Mode 4 sablon ("F4 64 04 08 08 …", a "#" jelek helyére a kitöltés kerül, balra nullázva), a CRC-vel.</summary>
    public static byte[] FromTemplate(string template, string? fill = null)
    {
        string t = template;
        if (fill is not null)
        {
            int n = template.Count(c => c == '#');
            // Only one contiguous run of n '#' is replaced, with fill padded to n digits, e.g.
            // fill "A" for "##" becomes "0A".
            t = template.Replace(new string('#', n), fill.PadLeft(n, '0'));
        }
        t = t.Replace(" ", "");
        byte[] f = Convert.FromHexString(t);
        // The template's last byte is a placeholder that is always overwritten with the computed
        // checksum.
        f[^1] = Checksum(f.AsSpan(0, f.Length - 1));
        return f;
    }

    /// <summary>Keret → "F4 64 04 00 00 …" hexadecimális szöveg.</summary>
    public static string Hex(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder(data.Length * 3);
        foreach (byte b in data)
        {
            // The separator goes only between bytes, never at either end.
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Hexadecimális szöveg → bájtok, szóközök nélkül.</summary>
    public static byte[] ParseHex(string hex) => Convert.FromHexString(hex.Replace(" ", "").Trim());

    /// <summary>Visszatérés a normál vezérlésbe: F4/F5 mód 00.</summary>
    public static byte[] ReturnToNormal(byte dev = Pcm) => Build(dev, 0x00);

    /// <summary>Adatkérés: mód 01, üzenet NN.</summary>
    public static byte[] DataRequest(byte dev, byte msg) => Build(dev, 0x01, msg);

    /// <summary>Memóriaolvasás címről.</summary>
    public static byte[] MemoryRead(ushort addr) => Build(Pcm, 0x02, (byte)(addr >> 8), (byte)addr);

    /// <summary>Hibakódok törlése.</summary>
    public static byte[] ClearCodes() => Build(Pcm, 0x0A);
}
