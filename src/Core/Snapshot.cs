/*
 * Keeps up to four frames as hex strings so a FrameSet can be saved to disk and restored. From
 * captures the frames, Save writes indented JSON named after Time, and ToFrames parses them back.
 * Load takes that JSON or a .snp file, which it decrypts and reads line by line; .snp data fills
 * only Main, Aux and Tcm.
 */
using System.IO;
using System.Text.Json;

namespace BelbeVio.Core;

/// <summary>
/// A saved set of raw frames. Written as indented JSON; the original tool's
/// DES-encrypted .snp text files can be read as well.
/// </summary>
public sealed class Snapshot
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DateTime Time { get; set; }
    public string? Main { get; set; }
    public string? Aux { get; set; }
    public string? Tcm { get; set; }
    public string? Dtc { get; set; }
    public string? Note { get; set; }

    public FrameSet ToFrames() => new()
    {
        [StreamId.PcmMain] = Parse(Main),
        [StreamId.PcmAux] = Parse(Aux),
        [StreamId.Tcm] = Parse(Tcm),
        [StreamId.Dtc] = Parse(Dtc),
    };

    /// <summary>
    /// Any parse exception gives null, so one bad string does not keep the other frames from
    /// loading.
    /// </summary>
    private static byte[]? Parse(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return null;
        }
        try
        {
            return Aldl.ParseHex(hex);
        }
        catch
        {
            return null;
        }
    }

    public static Snapshot From(FrameSet f) => new()
    {
        Time = DateTime.Now,
        Main = f[StreamId.PcmMain] is { } m ? Aldl.Hex(m) : null,
        Aux = f[StreamId.PcmAux] is { } a ? Aldl.Hex(a) : null,
        Tcm = f[StreamId.Tcm] is { } t ? Aldl.Hex(t) : null,
        Dtc = f[StreamId.Dtc] is { } d ? Aldl.Hex(d) : null,
    };

    public string Save(string dir)
    {
        Directory.CreateDirectory(dir);
        // Names resolve to the second, so two snapshots taken in the same second overwrite one
        // file.
        var path = Path.Combine(dir, $"Pillanatkep_{Time:yyyy-MM-dd_HH-mm-ss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        return path;
    }

    public static Snapshot Load(string path)
    {
        if (path.EndsWith(".snp", StringComparison.OrdinalIgnoreCase))
        {
            Snapshot s = new() { Note = L.T("Eredeti SYMEREXScan Tech pillanatkép") };
            using var des = System.Security.Cryptography.DES.Create();
            var key = System.Text.Encoding.ASCII.GetBytes("SimpleCS");
            des.Key = key;
            // The whole file is decrypted with DES in CBC mode and PKCS7 padding, and damaged data
            // throws out to the caller.
            var cleartext = des.DecryptCbc(File.ReadAllBytes(path), key, System.Security.Cryptography.PaddingMode.PKCS7);
            var lines = System.Text.Encoding.ASCII.GetString(cleartext).Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
            // The first line holds the time in en-US format; if it is missing or unreadable, the
            // file's last write time is used.
            s.Time = DateTime.TryParse(lines.ElementAtOrDefault(0), System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var saved) ? saved : File.GetLastWriteTime(path);
            foreach (var line in lines.Skip(1))
            {
                // A data line is a digit, a dash, then hex, so "1-" sets Main. Lines containing
                // CHECKSUMERROR, or starting with digits other than 1 to 3, are skipped.
                if (line.Length >= 2 && line[1] == '-' && !line.Contains("CHECKSUMERROR"))
                {
                    var value = line[2..].Trim();
                    switch (line[0])
                    {
                        case '1': s.Main = value; break;
                        case '2': s.Aux = value; break;
                        case '3': s.Tcm = value; break;
                    }
                }
            }
            return s;
        }
        // A JSON null body throws here, and JSON syntax errors propagate unchanged.
        return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path)) ?? throw new InvalidDataException(L.T("Üres pillanatkép."));
    }
}
