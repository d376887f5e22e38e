namespace BelbeVio.Core;

/// <summary>Egy jel referenciasávja metrikus egységekben, leírással.</summary>
public sealed record ReferenceBand(double Low, double High, string Description, bool IsEstimate);

/// <summary>
/// A felhasználó által állítható referenciahatárok (meleg 6.5L TD és 4L80E). SettingsPage minden
/// tulajdonságot double-ként kezel.
/// </summary>
public sealed class ReferenceOptions
{
    public double CoolantLow { get; set; } = 80;
    public double CoolantHigh { get; set; } = 105;
    public double TransmissionLow { get; set; } = 65;
    public double TransmissionHigh { get; set; } = 110;
    public double FuelLow { get; set; } = 0;
    public double FuelHigh { get; set; } = 70;
    public double IntakeLow { get; set; } = 0;
    public double IntakeHigh { get; set; } = 60;
    public double TimingTolerance { get; set; } = 2;
    public double EgrTolerance { get; set; } = 10;
    public double CurrentTolerance { get; set; } = 0.1;
    public double BoostIdleHigh { get; set; } = 15;
    public double BoostLoadLow { get; set; } = 20;
    public double BoostLoadHigh { get; set; } = 90;
}
