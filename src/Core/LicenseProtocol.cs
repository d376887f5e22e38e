using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelbeVio.Core;

namespace GmAldl.Licensing;

public sealed record LicenseRequest(string Name, string Email, string MachineHash, string RequestId, string Version);
public sealed record LicenseGrant(string Name, string Email, string MachineHash);

/// <summary>
/// Request file: indented JSON of <see cref="LicenseRequest"/>. Activation key: base64url(UTF-8
/// JSON of <see cref="LicenseGrant"/>) + "." + base64url(ECDSA P-256 / SHA-256 signature of the
/// payload bytes, r||s).
/// </summary>
public static class LicenseProtocol
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string SerializeRequest(LicenseRequest request) => JsonSerializer.Serialize(request, Json);

    /// <summary>SHA-256 hex of the machine ID: only this goes into requests and grants.</summary>
    public static string HashMachine(string machineId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineId)));

    /// <summary>Splits and decodes a key; the signature is not checked here.</summary>
    public static (LicenseGrant Grant, byte[] Payload, byte[] Signature) ReadToken(string token)
    {
        var parts = token.Trim().Split('.');
        try
        {
            if (parts.Length == 2)
            {
                var payload = Base64Url.DecodeFromChars(parts[0]);
                if (JsonSerializer.Deserialize<LicenseGrant>(payload, Json) is { Name: not null, Email: not null, MachineHash: not null } grant)
                    return (grant, payload, Base64Url.DecodeFromChars(parts[1]));
            }
        }
        catch (Exception e) when (e is FormatException or JsonException) { }
        throw new InvalidDataException(L.Choose("Hibás formátumú aktivációs kulcs.", "Malformed activation key."));
    }
}
