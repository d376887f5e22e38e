/*
 * Reads and writes the user's settings as JSON under the per-user application-data folder. Load
 * tries FilePath first and then LegacyFilePath, and repairs what it reads before returning it.
 * Save writes only to FilePath, so settings loaded from LegacyFilePath move to FilePath on the
 * next save. Both Load and Save swallow exceptions, so a broken file gives defaults and a failed
 * write is silently skipped.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeVio.Core;

public sealed class AppSettings
{
    public string PortName { get; set; } = "COM1";

    /// <summary>
    /// BaudRate is derived from Baud8192 and is left out of the JSON, so only the flag persists.
    /// </summary>
    [JsonIgnore]
    public int BaudRate => Baud8192 ? 8192 : 8228;

    // True = 8192 baud, false = 8228 baud.
    public bool Baud8192 { get; set; } = true;

    // True = the interface echoes every transmitted byte back.
    public bool EchoingInterface { get; set; } = true;

    public bool Metric { get; set; } = true;
    public string Language { get; set; } = "en"; // "en" or "hu"
    public ReferenceOptions References { get; set; } = new();
    public string SnapshotDir { get; set; } = DefaultSnapshotDir;
    /// <summary>
    /// Cloned so that edits to this instance's array do not write through to Pids.DefaultDashboard.
    /// </summary>
    public string[] Dashboard { get; set; } = (string[])Pids.DefaultDashboard.Clone();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string DefaultSnapshotDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GM ALDL diag PRO");

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GM ALDL diag PRO", "settings.json");

    private static string LegacyFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GMPRScanPro", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            var path = File.Exists(FilePath) ? FilePath : LegacyFilePath;
            if (File.Exists(path))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
                s.References ??= new ReferenceOptions();
                // A file from LegacyFilePath always gets "en"; from FilePath, any value other than
                // "hu" becomes "en".
                s.Language = path == LegacyFilePath ? "en" : s.Language == "hu" ? "hu" : "en";
                // Only for LegacyFilePath, a snapshot folder still at that Documents subfolder is
                // moved to DefaultSnapshotDir, and any other folder is kept.
                if (path == LegacyFilePath && s.SnapshotDir == Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SYMEREXScan"))
                {
                    s.SnapshotDir = DefaultSnapshotDir;
                }
                // A dashboard needs exactly six ids, all known to Pids.ById; five entries, or one
                // unknown id, resets the whole array rather than the bad slot.
                if (s.Dashboard.Length != 6 || s.Dashboard.Any(id => !Pids.ById.ContainsKey(id)))
                {
                    s.Dashboard = (string[])Pids.DefaultDashboard.Clone();
                }
                return s;
            }
        }
        catch
        {
            // Corrupt settings: start fresh.
        }
        return new AppSettings();
    }

    /// <summary>When set, <see cref="Save"/> writes nothing.</summary>
    public static bool ReadOnly { get; set; }

    public void Save()
    {
        // ReadOnly is static, so it silences Save for every instance at once.
        if (ReadOnly)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch
        {
            // Settings are best-effort; never crash on a read-only profile.
        }
    }
}
