using System.IO;

namespace BelbeVio.Core;

/// <summary>Az önteszt funkció-része: referenciasávok, menetlépések, menetrögzítés.</summary>
public static class FeatureSelfTest
{
    public static void Run(Action<string, bool, string?> check)
    {
        // Meleg alapjárat: 675 1/min, álló autó, gáz elengedve, hűtővíz 86 °C (Coolant1 tábla).
        var d = new byte[60];
        d[38] = 36; d[1] = 16; d[35] = 1;
        var fresh = new FrameSet { [StreamId.PcmMain] = Aldl.Build(Aldl.Pcm, 0x01, d) };
        var none = new FrameSet(); // nincs friss adatfolyam
        var opt = new ReferenceOptions();

        // --- Referenciasávok ---
        var band = ReferenceRanges.Get("1-1", fresh, true, opt, false);
        check("referenciasáv meleg hűtővíz", band is { Low: 80, High: 105 }, band is null ? "nincs sáv" : $"{band.Low}..{band.High}");
        check("referenciasáv elavult adat / aktív teszt",
            ReferenceRanges.Get("1-1", none, true, opt, false) is null && ReferenceRanges.Get("1-1", fresh, true, opt, true) is null, null);

        // --- Menetlépések ---
        check("menetlépés alapjárat", DriveSteps.Matches("idle", fresh, null) && DriveSteps.Matches("finish_idle", fresh, null)
            && !DriveSteps.Matches("key_on", fresh, null), null);
        check("menetlépés elavult keret", DriveSteps.Create().All(s => !DriveSteps.Matches(s.Key, none, 0, 1)), null);

        // --- Menetrögzítés: fájlok, export csak lezárás után ---
        var root = Path.Combine(Path.GetTempPath(), "belbevio_featuretest_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            string[] files = ["data.csv", "aldl.jsonl", "events.jsonl", "metadata.json", "README.txt"];
            var rec = new DriveRecording(root, true, new AppSettings());
            rec.Frame(StreamId.PcmMain, fresh);
            var missing = files.Where(f => !File.Exists(Path.Combine(rec.DirectoryPath, f))).ToList();
            check("menetrögzítés fájljai", missing.Count == 0 && rec.Rows == 1, missing.Count == 0 ? null : string.Join(", ", missing));
            var zip = Path.Combine(root, "export.zip");
            bool refused = false;
            try { rec.Export(zip); } catch (InvalidOperationException) { refused = true; }
            rec.Finish("önteszt");
            rec.Export(zip);
            check("menetrögzítés export", refused && File.Exists(zip), refused ? null : "nyitott rögzítés exportálható volt");
        }
        catch (Exception ex)
        {
            check("menetrögzítés", false, ex.Message);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
