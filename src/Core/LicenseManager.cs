using GmAldl.Licensing;

namespace BelbeVio.Core;

// STUB: replaced by the licensing work.
public sealed class LicenseManager
{
    public static LicenseManager Current { get; } = new();
    public event Action? Changed;
    public bool IsActivated => Grant is not null;
    public string MachineId => "";
    public LicenseGrant? Grant { get; private set; }
    public string Error { get; private set; } = "";
    public LicenseRequest CreateRequest(string name, string email) => throw new NotImplementedException();
    public void Activate(string token) { Changed?.Invoke(); throw new NotImplementedException(); }
    public static string ReadLimited(string path) => throw new NotImplementedException();
}
