namespace BelbeVio.Core;

// STUB
public static class LicenseSelfTest
{
    public static void Run(Action<string, bool, string?> check) { }
}
