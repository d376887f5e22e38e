namespace BelbeVio.Core;

// STUB
public static class FeatureSelfTest
{
    public static void Run(Action<string, bool, string?> check) { }
}
