using System.IO;
using System.Security.Cryptography;
using GmAldl.Licensing;
using Microsoft.Win32;

namespace BelbeVio.Core;

/// <summary>
/// Offline, machine-bound licence: the key must name this machine's hash and carry the issuer's
/// signature. An accepted key is stored and checked again at every start.
/// </summary>
public sealed class LicenseManager
{
    // The issuer's public key (SubjectPublicKeyInfo, ECDSA P-256). Only the issuer holds its private key.
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE20bnYT9AMYgh5PGBpffxrdTWQFlShZD0qRbD2yWz7NgFbyqMcP+hdig0xltSY65qEwO3UdPAqcDSngb3yVWiNQ==";
    // Same limit as the paste box on LicensePage.
    internal const int MaxKeyChars = 32768;

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GM ALDL diag PRO", "license.gmaldl-license");

    public static LicenseManager Current { get; } = new(true);
    public event Action? Changed;
    public bool IsActivated => Grant is not null;
    public string MachineId { get; } = ReadMachineId();
    internal string MachineHash => LicenseProtocol.HashMachine(MachineId);
    public LicenseGrant? Grant { get; private set; }
    public string Error { get; private set; } = "";

    /// <summary>load: read and check the stored key (false for the self-test's own instance).</summary>
    internal LicenseManager(bool load)
    {
        if (!load || !File.Exists(StorePath)) return;
        try { Grant = Check(ReadLimited(StorePath)); }
        catch (Exception e) { Error = e.Message; }
    }

    public LicenseRequest CreateRequest(string name, string email)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(L.Choose("Add meg a teljes nevet.", "Enter your full name."));
        if (!email.Contains('@')) throw new ArgumentException(L.Choose("Adj meg érvényes e-mail-címet.", "Enter a valid email address."));
        return new(name.Trim(), email.Trim(), MachineHash, Guid.NewGuid().ToString(),
            typeof(LicenseManager).Assembly.GetName().Version?.ToString() ?? "");
    }

    /// <summary>A refused key throws with the reason and sets Error; the grant stays as it was.</summary>
    public void Activate(string token)
    {
        LicenseGrant grant;
        try { grant = Check(token); }
        catch (Exception e) { Error = e.Message; throw; }
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, token.Trim());
        Grant = grant;
        Error = "";
        Changed?.Invoke();
    }

    public static string ReadLimited(string path)
    {
        using var reader = new StreamReader(path);
        var buffer = new char[MaxKeyChars + 1];
        int n = reader.ReadBlock(buffer, 0, buffer.Length);
        if (n > MaxKeyChars) throw new InvalidDataException(L.Choose("A fájl túl nagy aktivációs kulcsnak.", "The file is too large for an activation key."));
        return new string(buffer, 0, n);
    }

    private LicenseGrant Check(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidDataException(L.Choose("Az aktivációs kulcs üres.", "The activation key is empty."));
        var (grant, payload, signature) = LicenseProtocol.ReadToken(token);
        // The machine comes first, so a key for another computer is refused for that reason.
        if (MachineId.Length == 0 || grant.MachineHash != MachineHash)
            throw new InvalidDataException(L.Choose("Az aktivációs kulcs másik géphez készült.", "The activation key was issued for another computer."));
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException(L.Choose("Az aktivációs kulcs aláírása érvénytelen.", "The activation key's signature is invalid."));
        return grant;
    }

    /// <summary>Windows: the installation's MachineGuid; elsewhere /etc/machine-id. "" when unreadable.</summary>
    private static string ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string ?? "";
            }
            return File.ReadAllText("/etc/machine-id").Trim();
        }
        catch
        {
            return "";
        }
    }
}
