namespace GmAldl.Licensing;

// STUB: replaced by the licensing work.
public sealed record LicenseRequest(string Name, string Email, string MachineHash, string RequestId, string Version);
public sealed record LicenseGrant(string Name, string Email, string MachineHash);
public static class LicenseProtocol
{
    public static string SerializeRequest(LicenseRequest request) => throw new NotImplementedException();
}
