/*
 * Checks LicenseManager's input checks and its refusal of activation keys. ForeignSigned builds a
 * key in the expected shape, base64url JSON grant, a dot and a base64url signature. It signs with
 * a freshly made P-256 key, so its signature never verifies. Refused activations must leave the
 * manager unchanged and raise no Changed event.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using BelbeVio.Core;
using GmAldl.Licensing;

namespace BelbeVio.Core.Tests;

public class LicenseTests
{
    private static string ForeignSigned(string machineHash)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The grant is serialized with LicenseProtocol.Json so that the payload matches what the
        // manager parses.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseGrant("A", "a@b.hu", machineHash), LicenseProtocol.Json);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void CreateRequestRefusesBlankNameAndEmailWithoutAt()
    {
        var license = new LicenseManager(false);
        Assert.Throws<ArgumentException>(() => license.CreateRequest("  ", "a@b.hu"));
        Assert.Throws<ArgumentException>(() => license.CreateRequest("Teszt Elek", "ab.hu"));
    }

    [Fact]
    public void RefusalGivesMachineReasonBeforeSignatureAndChangesNothing()
    {
        var license = new LicenseManager(false);
        int changed = 0;
        license.Changed += () => changed++;
        // The machine hash mismatch is reported even though the signature would also fail, which
        // shows the machine check runs first.
        var other = Assert.Throws<InvalidDataException>(() => license.Activate(ForeignSigned(LicenseProtocol.HashMachine("other"))));
        Assert.Contains("másik géphez", other.Message);
        // The refusal message is also kept in Error for display.
        Assert.Equal(other.Message, license.Error);
        var foreign = Assert.Throws<InvalidDataException>(() => license.Activate(ForeignSigned(license.MachineHash)));
        Assert.Contains("aláírása", foreign.Message);
        Assert.Equal(foreign.Message, license.Error);
        Assert.False(license.IsActivated);
        Assert.Null(license.Grant);
        Assert.Equal(0, changed);
    }

    [Fact]
    public void ReadLimitedAcceptsUpToPasteBoxLimit()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Exactly MaxKeyChars characters are accepted; one more makes ReadLimited throw.
            File.WriteAllText(path, new string('x', LicenseManager.MaxKeyChars));
            Assert.Equal(LicenseManager.MaxKeyChars, LicenseManager.ReadLimited(path).Length);
            File.WriteAllText(path, new string('x', LicenseManager.MaxKeyChars + 1));
            Assert.Throws<InvalidDataException>(() => LicenseManager.ReadLimited(path));
        }
        finally { File.Delete(path); }
    }
}
