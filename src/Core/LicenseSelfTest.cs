using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using GmAldl.Licensing;

namespace BelbeVio.Core;

/// <summary>
/// Licenc-ellenőrzések egy külön példányon (Current állapota nem változik): minden rossz kulcsot
/// elutasít, és a kérésfájl minden mezőt tartalmaz.
/// </summary>
public static class LicenseSelfTest
{
    public static void Run(Action<string, bool, string?> check)
    {
        var license = new LicenseManager(false);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Kulcs a futás közben készült idegen kulccsal aláírva.
        string Sign(LicenseGrant grant)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(grant, LicenseProtocol.Json);
            return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(foreign.SignData(payload, HashAlgorithmName.SHA256));
        }
        var grant = new LicenseGrant("Teszt Elek", "teszt@example.com", license.MachineHash);
        var signed = Sign(grant);
        void Refused(string name, string token)
        {
            try
            {
                license.Activate(token);
                check(name, false, "elfogadva");
            }
            catch (Exception e)
            {
                check(name, e is InvalidDataException && !license.IsActivated && license.Error == e.Message, e.Message);
            }
        }
        Refused("licenc: üres kulcs elutasítva", "");
        Refused("licenc: hibás formátum elutasítva", "nem.kulcs.ez");
        // Más név, az eredeti aláírással.
        Refused("licenc: módosított kulcs elutasítva", Sign(grant with { Name = "Más Név" }).Split('.')[0] + signed[signed.IndexOf('.')..]);
        Refused("licenc: idegen aláírás elutasítva", signed);
        Refused("licenc: másik gép kulcsa elutasítva", Sign(grant with { MachineHash = LicenseProtocol.HashMachine("másik gép") }));

        var request = license.CreateRequest("Teszt Elek", "teszt@example.com");
        var text = LicenseProtocol.SerializeRequest(request);
        check("licenc: kérésfájl mezői", new[] { request.Name, request.Email, license.MachineHash, request.RequestId, request.Version }
            .All(v => v.Length > 0 && text.Contains(v)), text);
    }
}
