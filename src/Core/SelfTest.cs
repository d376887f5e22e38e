/*
 * Runs an offline regression suite for the diagnostic stack and writes a text report to a file. It
 * checks ALDL frame building, the mode 4 templates, calibration codes, DTC bit mapping and PID
 * formulas against reference bytes. It then drives a simulated PCM through the bus and checks
 * snapshot save and load in both formats. Every check goes through one local function that appends
 * a line and counts failures. The header is inserted only after all checks have run, and the
 * failure count is returned.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelbeVio.Core;

public static class SelfTest
{
    public static int Run(string outPath)
    {
        // Report body and failure counter, shared by every check through the closure below,
        // including the checks run by the feature and license suites.
        var sb = new StringBuilder();
        int fails = 0;
        void check(string name, bool ok, string? detail = null)
        {
            // "OK  " is padded to the width of "FAIL" so the test names line up in the report.
            sb.AppendLine($"{(ok ? "OK  " : "FAIL")} {name}{(detail != null ? "  → " + detail : "")}");
            if (!ok) fails++;
        }

        // --- ALDL alapok ---
        check("mód 0 keret", Aldl.Hex(Aldl.ReturnToNormal(Aldl.Pcm)) == "F4 56 00 B6",
            Aldl.Hex(Aldl.ReturnToNormal(Aldl.Pcm)));
        check("mód 1 üzenet 1", Aldl.DataRequest(Aldl.Pcm, 0x01).AsSpan().SequenceEqual(WithChecksum("F4 57 01 01 B3")));
        check("mód 1 üzenet 2", Aldl.DataRequest(Aldl.Pcm, 0x02).AsSpan().SequenceEqual(WithChecksum("F4 57 01 02 B2")));
        check("mód 1 hibakód", Aldl.DataRequest(Aldl.Pcm, 0x00).AsSpan().SequenceEqual(WithChecksum("F4 57 01 00 B4")));
        check("TCM mód 1", Aldl.DataRequest(Aldl.Tcm, 0x00).AsSpan().SequenceEqual(WithChecksum("F5 57 01 00 B3")));
        check("TCM mód 0", Aldl.ReturnToNormal(Aldl.Tcm).AsSpan().SequenceEqual(WithChecksum("F5 56 00 B5")));
        check("mód 10 törlés", Aldl.ClearCodes().AsSpan().SequenceEqual(WithChecksum("F4 56 0A AE")));
        check("mód 2 cím 0x1240", Aldl.MemoryRead(0x1240).AsSpan().SequenceEqual(WithChecksum("F4 58 02 12 40 60")));

        // --- Módosított mód 4 minden sablonja: összehasonlítás a referenciával ---
        foreach (var f in typeof(Mode4).GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(string)))
        {
            // Each literal string constant of Mode4 is treated as a template.
            string t = (string)f.GetRawConstantValue()!;
            // A double placeholder "##" takes the byte 7F and a single "#" takes the digit 3. The
            // double form is tested first so that "##" is never read as two single placeholders.
            string? pct = t.Contains("##") ? "7F" : t.Contains('#') ? "3" : null;
            // The expected frame is the template with its placeholder filled and its checksum
            // recomputed. Every template must also yield an 18-byte frame that passes
            // Aldl.IsValid.
            byte[] expected = WithChecksum(pct == null ? t : t.Replace(t.Contains("##") ? "##" : "#", pct));
            byte[] actual = Mode4.Frame(t, pct);
            check($"mód 4 sablon {f.Name}", actual.AsSpan().SequenceEqual(expected) && Aldl.IsValid(actual) && actual.Length == 18,
                Aldl.Hex(actual));
        }

        // --- Kalibrációk ---
        check("RPM kód 600", Mode4.RpmCode(600) == 32, null);
        check("RPM kód 1500", Mode4.RpmCode(1500) == 80, null);
        // EGR: minden %-ra bájt ellenőrizve az eredeti függvény szerint
        var perc = new[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
        // The reference runs inversely from FF at 0% to 00 at 100%, with 7F at 50%.
        var egrRef = new[] { "FF", "E5", "CC", "B2", "99", "7F", "66", "4C", "33", "19", "00" };
        check("EGR táblázat", perc.Select(p => Mode4.EgrCode(p).ToString("X2")).SequenceEqual(egrRef),
            string.Join(" ", perc.Select(p => Mode4.EgrCode(p).ToString("X2"))));
        check("Wastegate 60%", Mode4.WastegateCode(60) == Convert.ToInt32(153d), null);

        // --- Hibakód-dekódolás: minden kód be/ki kapcsolva, visszadekódolva ---
        var codes = Dtcs.Info.Keys.ToList();
        // An all-zero 24-byte payload gives Encode a clean frame in which it sets bits.
        byte[] d = Aldl.Build(Aldl.Pcm, 0x01, new byte[24]);
        // Each known code is encoded once as current and once as not current. Decode must
        // therefore report twice as many hits, and the current ones must come out in ascending
        // code order.
        Dtcs.Encode(d, codes.Select(c => (c, true)).Concat(codes.Select(c => (c, false))));
        var hits = Dtcs.Decode(d);
        check("hibakód kódolás/dekódolás", hits.Count == codes.Count * 2
            && hits.Where(h => h.Current).Select(h => h.Info.Code).SequenceEqual(codes.Order()),
            $"{hits.Count} találat");
        byte[] d2 = Aldl.Build(Aldl.Pcm, 0x01, new byte[24]);
        // Setting only the top and bottom bits of byte 4 pins the bit-to-code mapping: the result
        // must be exactly "13,21" in that order.
        d2[4] = 0x81;
        check("hibakód bitsorrend", string.Join(",", Dtcs.Decode(d2).Select(h => h.Info.Code)) == "13,21");

        // --- Képlet-kiértékelés mintakeretekre ---
        var frames = new FrameSet();
        var main = new byte[60];
        main[44] = 0x01; main[45] = 0x05; // 0x0105 = 261
        frames[StreamId.PcmMain] = Aldl.Build(Aldl.Pcm, 0x01, main);
        // Formula 1-45 must read payload bytes 44 and 45 as one big-endian word.
        check("PCM kalibráció 16 bit", Pids.ById["1-45"].Compute(frames, true) == 261);

        // --- Virtuális ECU: teljes lekérdezési ciklus, mindkét profilban ---
        foreach ((bool echo, bool echoSetting) in new[] { (true, true), (false, false), (false, true), (true, false) })
        {
            var bus = new AldlBus(new SimulatedPcm(echo), echoSetting);
            var log = new List<string>();
            bus.Log += e => log.Add($"{e.Kind} {e.Text}");
            var run = bus.Transact(Aldl.ReturnToNormal(Aldl.Pcm), 600);
            check($"szimulátor mód 0 (kábel echo={echo}, beállítás echo={echoSetting})", run != null && run.AsSpan().SequenceEqual(Aldl.ReturnToNormal(Aldl.Pcm)));
            var fs = bus.Transact(Streams.Request(StreamId.PcmMain), 600);
            var fx = bus.Transact(Streams.Request(StreamId.PcmAux), 600);
            var ft = bus.Transact(Streams.Request(StreamId.Tcm), 600);
            check("  adatfolyamok", fs != null && fs.Length == 64 && fx != null && fx.Length == 34 && ft?.Length == 64,
                $"{fs?.Length}/{fx?.Length}/{ft?.Length}");
        }

        // --- End-to-end: szimulátor → keret összeszerelése → pid-értékek ---
        {
            var sim = new SimulatedPcm(true);
            var bus = new AldlBus(sim, true);
            // A first mode 0 transaction flushes the bus before streaming starts.
            bus.Transact(Aldl.ReturnToNormal(Aldl.Pcm), 600); // ürít
            var rx = new FrameSet();
            // Three full polling cycles. Each cycle overwrites the previous frames, so rx holds
            // the last reply of each stream.
            for (int cycle = 0; cycle < 3; cycle++)
            {
                rx[StreamId.PcmMain] = bus.Transact(Streams.Request(StreamId.PcmMain), 600);
                rx[StreamId.PcmAux] = bus.Transact(Streams.Request(StreamId.PcmAux), 600);
                rx[StreamId.Tcm] = bus.Transact(Streams.Request(StreamId.Tcm), 600);
            }
            sb.AppendLine();
            sb.AppendLine("Szimulált értékek (metrikus):");
            foreach (var p in Pids.All)
                sb.AppendLine($"   {p.Id,-5} {p.Name,-44} {p.FormatValue(p.Compute(rx, true)),10} {p.UnitMetric}");
            sb.AppendLine();
            check("fordulatszám alapjáraton", Pids.ById["1-38"].Compute(rx, true) is double rpm && rpm is >= 600 and <= 800);
            // hibakódok
            var dtc = bus.Transact(Streams.Request(StreamId.Dtc), 600);
            var dtcHits = dtc != null ? Dtcs.Decode(dtc) : new List<DtcHit>();
            check("szimulált hibakódok", dtcHits.Count == 4, string.Join(", ", dtcHits.Select(h => (h.Current ? "*" : "") + h.Info.Code)));
            // aktiválás, szabályozás, majd törlés
            bus.Send(Mode4.Frame("F4 64 04 00 00 00 00 00 00 01 ## 00 00 00 00 00 00 00", Mode4.RpmCode(1200).ToString("X2")));
            // Waits 1.5 s before re-reading so that the actual rpm (1-38) has time to move past
            // 900 while the desired rpm (1-37) reads 1200.
            Thread.Sleep(1500);
            rx[StreamId.PcmMain] = bus.Transact(Streams.Request(StreamId.PcmMain), 600);
            double? want = Pids.ById["1-37"].Compute(rx, true);
            double? have = Pids.ById["1-38"].Compute(rx, true);
            check("mód 4 alapjárat 1200", want == 1200 && have > 900, $"kívánt {want}, tényleges {have:0}");
            bus.Send(Aldl.ClearCodes());
            dtc = bus.Transact(Streams.Request(StreamId.Dtc), 600);
            check("hibakód törlés", dtc != null && Dtcs.Decode(dtc).Count == 0);
            // memória-kiolvasás
            var mem = bus.Transact(Aldl.MemoryRead(0x2000), 900);
            // The reply must be 3 header bytes plus 65 data bytes, and its data must begin with
            // the ASCII text "6.5L T". The first 12 bytes are hex-dumped as detail.
            check("memória-kiolvasás", mem != null && mem.Length == 3 + 65 && System.Text.Encoding.ASCII.GetString(mem, 3, 6) == "6.5L T", mem == null ? null : Aldl.Hex(mem.AsSpan(0, 12)));
            // hurok-teszt a szimulátorral
            check("hurok-teszt (szimulátor)", bus.LoopbackTest(true, true), null);
            // pillanatkép-JSON kör
            var path = Path.Combine(Path.GetTempPath(), "gmtdscan_selftest");
            var snap = Snapshot.From(rx);
            // Save returns the path that Load reads back, and the Main and Tcm fields must survive
            // the round trip.
            var loaded = Snapshot.Load(snap.Save(path));
            check("pillanatkép JSON", loaded.Main == snap.Main && loaded.Tcm == snap.Tcm);
            // régi .snp kompatibilitás: felépítjük az eredeti fájl-formátumot
            var legacyText = DateTime.Now.ToString(CultureInfo.GetCultureInfo("en-US"))
                + "\r\n1-" + Aldl.Hex(rx[StreamId.PcmMain]!) + " "
                + "\r\n2-" + Aldl.Hex(rx[StreamId.PcmAux]!) + " "
                + "\r\n3-" + Aldl.Hex(rx[StreamId.Tcm]!) + " ";
            using (var des = DES.Create())
            {
                des.Key = Encoding.ASCII.GetBytes("SimpleCS");
                // DES-CBC with PKCS7 padding, where the ASCII key bytes are also passed as the IV.
                File.WriteAllBytes(Path.Combine(path, "legacy.snp"),
                    des.EncryptCbc(Encoding.ASCII.GetBytes(legacyText), des.Key, PaddingMode.PKCS7));
            }
            var legacy = Snapshot.Load(Path.Combine(path, "legacy.snp")).ToFrames();
            // Only the main stream is compared byte for byte; the TCM stream only has to be
            // present.
            check("régi .snp pillanatkép", legacy[StreamId.PcmMain] is byte[] legacyMain && legacyMain.AsSpan().SequenceEqual(rx[StreamId.PcmMain]) && legacy[StreamId.Tcm] != null);
            // The recursive delete removes the temp folder, including legacy.snp.
            Directory.Delete(path, true);
        }

        // Passing check as a delegate adds these suites' results to the same report and failure
        // count.
        FeatureSelfTest.Run(check);
        LicenseSelfTest.Run(check);

        // The header is prepended because the failure count is only final after every suite has
        // run.
        sb.Insert(0, fails == 0 ? "MINDEN TESZT SIKERES\n\n" : $"{fails} HIBA\n\n");
        File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
        return fails;
    }

    /// <summary>
    /// Parses spaced hex and overwrites the last byte so that the whole frame sums to zero mod 256.
    /// For "F4 56 00 B6", F4+56+00 is 0x14A and the byte sum is 0x4A, so 256-74 gives B6. If the
    /// sum is zero, the outer %256 makes the checksum 0 rather than 256.
    /// </summary>
    internal static byte[] WithChecksum(string hex)
    {
        var b = Convert.FromHexString(hex.Replace(" ", ""));
        byte s = 0;
        foreach (byte x in b.AsSpan(0, b.Length - 1)) s += x;
        b[^1] = (byte)((256 - s % 256) % 256);
        return b;
    }
}
