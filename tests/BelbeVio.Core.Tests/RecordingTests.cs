/*
 * Checks what the recording and export code writes to disk and reads back. It covers the drive
 * recording folder and its zip export, the CSV logger, snapshot JSON and the older encrypted
 * snapshot format, and settings loading with its fallbacks. Each test works in a fresh temporary
 * folder and deletes it in finally. The settings test redirects the configuration and documents
 * folders through environment variables and restores them afterwards. The CSV checks find cells by
 * header name, so column order does not matter.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BelbeVio.Core;
using static BelbeVio.Core.Tests.TestFrames;

namespace BelbeVio.Core.Tests;

public class RecordingTests
{
    /// <summary>
    /// A finished recording folder holds exactly these five files, and the zip export holds the
    /// same five entries.
    /// </summary>
    private static readonly string[] RecordingFiles = ["data.csv", "aldl.jsonl", "events.jsonl", "metadata.json", "README.txt"];

    [Fact]
    public void DriveRecording_writes_its_files_blanks_stale_cells_and_exports_only_when_closed()
    {
        var root = TempDir();
        try
        {
            var rec = new DriveRecording(root, false, new AppSettings());
            var frames = MainFrame((38, 36));
            frames[StreamId.Tcm] = Frame(0xF5, 60, (44, 163));
            // The TCM frame keeps its bytes but is marked ten seconds old.
            frames.Age(StreamId.Tcm);
            rec.Frame(StreamId.PcmMain, frames);
            rec.Bus(new CommEntry(DateTime.Now, CommKind.Tx, "F4 56 00 B6"));
            var zip = Path.Combine(root, "drive.zip");
            // Export is refused while the recording is still open.
            Assert.Throws<InvalidOperationException>(() => rec.Export(zip));
            rec.Finish("test");
            // The zip may not be written inside the folder it archives.
            Assert.Throws<IOException>(() => rec.Export(Path.Combine(rec.DirectoryPath, "inside.zip")));
            rec.Export(zip);

            Assert.All(RecordingFiles, f => Assert.True(File.Exists(Path.Combine(rec.DirectoryPath, f)), f));
            var lines = File.ReadAllLines(Path.Combine(rec.DirectoryPath, "data.csv"));
            // One header and one data row: the Frame call writes a row, and the Bus call goes only
            // to aldl.jsonl.
            Assert.Equal(2, lines.Length);
            var header = lines[0].Split(';');
            var row = lines[1].Split(';');
            Assert.Equal(header.Length, row.Length);
            string Cell(string column) => row[Array.IndexOf(header, column)];
            // rpm byte 36 × 18.75 = 675.
            Assert.Equal("675", Cell("1-38 [1/min]"));
            Assert.Equal("", Cell("3-44 [°C]"));              // stale stream: blank although the frame is there
            // The raw TCM hex is still written, so the stored bytes survive even where the decoded
            // value is blanked.
            Assert.Equal(Aldl.Hex(frames[StreamId.Tcm]!), Cell("tcm_raw"));
            Assert.Contains("\"Kind\":\"Tx\"", File.ReadAllText(Path.Combine(rec.DirectoryPath, "aldl.jsonl")));
            Assert.Contains("\"Kind\":\"finish\"", File.ReadAllText(Path.Combine(rec.DirectoryPath, "events.jsonl")));
            using var archive = ZipFile.OpenRead(zip);
            Assert.Equal(RecordingFiles.Order(), archive.Entries.Select(e => e.FullName).Order());
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void CsvLogger_writes_header_and_rounded_row()
    {
        var english = L.English;
        var dir = TempDir();
        // Hungarian mode is set before the logger is made, so both the header texts and the
        // decimal comma are Hungarian.
        L.English = false;
        try
        {
            string path;
            using (var log = new CsvLogger(dir, true))
            {
                // rpm byte 37 × 18.75 = 693.75; byte 26 = 100 decodes to 1.96078….
                log.Write(MainFrame((38, 37), (26, 100)));
                path = log.Path;
                Assert.Equal(1, log.Rows);
            }
            var lines = File.ReadAllLines(path);
            var header = lines[0].Split(';');
            var row = lines[1].Split(';');
            Assert.Equal(["Idő", "Eltelt (s)"], header[..2]);
            Assert.Equal(header.Length, row.Length);
            // Columns are named "Name [metric unit]" because the logger was made with the metric
            // flag.
            string Cell(string id) => row[Array.IndexOf(header, Pids.ById[id].Name + " [" + Pids.ById[id].UnitMetric + "]")];
            Assert.Equal("693,75", Cell("1-38")); // Decimals 0 → 2 places, Hungarian decimal comma
            Assert.Equal("1,961", Cell("1-26"));  // Decimals 2 → 3 places (1.96078…)
            Assert.Equal("", Cell("3-21"));       // no TCM frame: empty cell
        }
        finally { L.English = english; Directory.Delete(dir, true); }
    }

    [Fact]
    public void Snapshot_json_round_trip()
    {
        var dir = TempDir();
        try
        {
            var frames = MainFrame((38, 36));
            frames[StreamId.Tcm] = Frame(0xF5, 60, (44, 163));
            var snap = Snapshot.From(frames);
            snap.Note = "teszt";
            // Save returns the path it wrote, which Load reads back.
            var back = Snapshot.Load(snap.Save(dir));
            Assert.Equal((snap.Main, snap.Tcm, "teszt"), (back.Main, back.Tcm, back.Note));
            var loaded = back.ToFrames();
            Assert.Equal(frames[StreamId.PcmMain], loaded[StreamId.PcmMain]);
            // Streams absent from the snapshot stay null after conversion.
            Assert.Null(loaded[StreamId.PcmAux]);
            var empty = Path.Combine(dir, "empty.json");
            // A file with JSON null is refused rather than loaded as an empty snapshot.
            File.WriteAllText(empty, "null");
            Assert.Throws<InvalidDataException>(() => Snapshot.Load(empty));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Snapshot_loads_legacy_snp()
    {
        var dir = TempDir();
        try
        {
            var main = Frame(0xF4, 60, (38, 36));
            var aux = Frame(0xF4, 30);
            // Built as SelfTest builds it: an en-US date line (written out: ICU's en-US puts U+202F before
            // "PM", which ASCII cannot hold), then "<stream>-<hex> " lines, DES-CBC with the key as IV.
            var text = "1/2/2024 3:04:05 PM"
                + "\r\n1-" + Aldl.Hex(main) + " "
                + "\r\n2-" + Aldl.Hex(aux) + " CHECKSUMERROR"
                + "\r\n3-ZZ ";
            var path = Path.Combine(dir, "old.snp");
            using (var des = DES.Create())
            {
                des.Key = Encoding.ASCII.GetBytes("SimpleCS");
                // PKCS7 padding with the key reused as IV, to match the reader.
                File.WriteAllBytes(path, des.EncryptCbc(Encoding.ASCII.GetBytes(text), des.Key, PaddingMode.PKCS7));
            }
            var s = Snapshot.Load(path);
            // The date line is parsed as en-US, so 3:04:05 PM is 15:04:05 on 2 January.
            Assert.Equal(new DateTime(2024, 1, 2, 15, 4, 5), s.Time);
            Assert.Null(s.Aux);                     // CHECKSUMERROR line skipped
            var f = s.ToFrames();
            Assert.Equal(main, f[StreamId.PcmMain]);
            Assert.Null(f[StreamId.Tcm]);           // unparsable hex: missing stream
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AppSettings_load_fallbacks()
    {
        // Both variables are saved and restored in finally, because they change folder lookups for
        // the whole process.
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var home = Environment.GetEnvironmentVariable("HOME");
        var tmp = TempDir();
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(tmp, "config"));
            Environment.SetEnvironmentVariable("HOME", tmp);
            // GetFolderPath gives "" for a folder that does not exist.
            Directory.CreateDirectory(Path.Combine(tmp, "config"));
            Directory.CreateDirectory(Path.Combine(tmp, "Documents"));
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The redirect is asserted first, so that a platform which ignores these variables
            // fails here and not later.
            Assert.Equal((Path.Combine(tmp, "config"), Path.Combine(tmp, "Documents")), (appData, docs));
            void Write(string folder, string json)
            {
                Directory.CreateDirectory(Path.Combine(appData, folder));
                File.WriteAllText(Path.Combine(appData, folder, "settings.json"), json);
            }

            // Legacy file: English, the old default folder moved, an unknown dashboard ID resets the dashboard.
            Write("GMPRScanPro", $$"""{"PortName":"COM7","Language":"hu","SnapshotDir":{{System.Text.Json.JsonSerializer.Serialize(Path.Combine(docs, "SYMEREXScan"))}},"Dashboard":["1-38","x","1-1","1-19","1-48","3-44"]}""");
            // With no file in the new folder, the legacy folder is read.
            var s = AppSettings.Load();
            // Language becomes "en" although the file says "hu", and the old SnapshotDir default
            // is moved to the new folder name.
            Assert.Equal(("COM7", "en", Path.Combine(docs, "GM ALDL diag PRO")), (s.PortName, s.Language, s.SnapshotDir));
            Assert.Equal(Pids.DefaultDashboard, s.Dashboard);

            // The new file wins; a language other than "hu" becomes "en"; fewer than six IDs reset the dashboard.
            Write("GM ALDL diag PRO", """{"Language":"de","Dashboard":["1-38"]}""");
            s = AppSettings.Load();
            // The new file is read alone: COM7 from the legacy file is not carried over, so the
            // port falls back to COM1.
            Assert.Equal(("COM1", "en"), (s.PortName, s.Language));
            Assert.Equal(Pids.DefaultDashboard, s.Dashboard);
            Write("GM ALDL diag PRO", """{"Language":"hu"}""");
            Assert.Equal("hu", AppSettings.Load().Language);

            // Unreadable JSON falls back to defaults instead of throwing.
            Write("GM ALDL diag PRO", "{ corrupt");
            s = AppSettings.Load();
            Assert.Equal(("COM1", "en", true), (s.PortName, s.Language, s.Baud8192));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(tmp, true);
        }
    }
}
