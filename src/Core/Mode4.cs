/*
 * Holds Mode 4 request templates as hex text and turns them into checksummed frames. A page picks
 * a template, may build a fill for its "#" slots with one of the code helpers, and calls Frame.
 * Frame hands both to Aldl.FromTemplate, which replaces the run of "#" with the fill padded left
 * with '0', parses the hex and writes the checksum into the last byte. The numeric helpers clamp,
 * so out-of-range input saturates instead of wrapping, while GearCode throws for anything but 1 to
 * 4.
 */
namespace BelbeVio.Core;

/// <summary>
/// Mód 4 I/O vezérlési parancsok (részletek: PROTOCOL.md 5.1, BENCHTEST.md).
/// </summary>
public static class Mode4
{
    /// <summary>
    /// Each template is 18 bytes. Its length byte 0x64 (100) gives Aldl.FrameLength 100 − 85 + 3 =
    /// 18. The trailing 00 only reserves the checksum slot, which FromTemplate overwrites.
    /// </summary>
    public const string Release = "F4 64 04 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
    /// <summary>
    /// A template with "#" needs a fill, because without one the '#' reaches Convert.FromHexString,
    /// which throws. The fill is read as hex, so RpmCode's byte must be given as two hex digits:
    /// 800 rpm becomes 800 / 18.75 = 42.67, rounded to 43.
    /// </summary>
    public const string IdleRpm = "F4 64 04 00 00 00 00 00 00 01 ## 00 00 00 00 00 00 00";
    public const string MilOn = "F4 64 04 08 08 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string MilOff = "F4 64 04 08 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string StsOn = "F4 64 04 10 10 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string StsOff = "F4 64 04 10 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string TdcTimeSet = "F4 64 04 00 00 00 00 00 00 02 00 00 00 00 00 00 00 00";
    public const string TdcLearn = "F4 64 04 00 00 00 00 00 00 40 00 00 00 00 00 00 00 00";
    public const string InjectorOff = "F4 64 04 00 00 00 00 00 00 09 00 00 0# 00 00 00 00 00";
    /// <summary>
    /// TdcPage sends this before return-to-normal when learning stops, by hand or after 30 s.
    /// </summary>
    public const string IdleRelease = "F4 64 04 00 00 00 00 00 00 01 00 00 00 00 00 00 00 00";
    public const string WastegateNormal = "F4 64 04 00 00 00 00 08 00 00 00 00 00 00 00 00 00 00";
    public const string WastegateDuty = "F4 64 04 00 00 00 00 08 ## 00 00 00 00 00 00 00 00 00";
    public const string ShutoffSolenoid = "F4 64 04 04 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string GlowOn = "F4 64 04 01 01 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string GlowOff = "F4 64 04 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string EgrNormal = "F4 64 04 00 00 00 00 01 00 00 00 00 00 00 00 00 00 00";
    /// <summary>
    /// EgrCode inverts the percentage: 40 % gives (100 − 40) × 2.55 = 153. The 1e-9 stops products
    /// such as 152.99999… from flooring one code low.
    /// </summary>
    public const string EgrDuty = "F4 64 04 00 00 00 00 01 ## 00 00 00 00 00 00 00 00 00";
    public const string EgrVentOn = "F4 64 04 02 02 00 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string EgrVentOff = "F4 64 04 02 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
    /// <summary>
    /// Templates starting with F5 address Aldl.Tcm (245) and the rest address Aldl.Pcm (244). The
    /// "##" here takes a ForceMotorSteps code, such as "2A" for 0.7 A.
    /// </summary>
    public const string ForceMotor = "F5 64 04 00 00 08 08 00 00 00 00 00 00 00 00 01 ## 00";
    public const string Shift12On = "F5 64 04 00 00 01 01 00 00 00 00 00 00 00 00 00 00 00";
    public const string Shift12Off = "F5 64 04 00 00 01 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string Shift23On = "F5 64 04 00 00 02 02 00 00 00 00 00 00 00 00 00 00 00";
    public const string Shift23Off = "F5 64 04 00 00 02 00 00 00 00 00 00 00 00 00 00 00 00";
    public const string TccPwmOn = "F5 64 04 00 00 00 00 02 64 00 00 00 00 00 00 00 00 00";
    public const string TccPwmOff = "F5 64 04 00 00 00 00 02 01 00 00 00 00 00 00 00 00 00";
    /// <summary>
    /// The single '#' after a literal 0 takes GearCode's one character, so gear 3 yields "02".
    /// </summary>
    public const string Gear = "F5 64 04 00 00 03 0# 00 00 00 00 00 00 00 00 00 00 00";

    /// <summary>Sablon + CRC készen.</summary>
    public static byte[] Frame(string template, string? fill = null) => Aldl.FromTemplate(template, fill);

    /// <summary>Üresjárati fordulatszám-cél kód: RPM = kód × 18,75 (max 4781), a legközelebbi kódra kerekítve.</summary>
    public static byte RpmCode(int rpm) => (byte)Math.Clamp((int)Math.Round(rpm / 18.75), 0, 255);

    /// <summary>EGR kód: PWM % = (100 - kód) × 0,39 → kód = (100 - %) × 2,55, lefelé kerekítve.</summary>
    public static byte EgrCode(int percent) => (byte)Math.Floor((100 - Math.Clamp(percent, 0, 100)) * 2.55 + 1e-9);

    /// <summary>Turbó-nyitás PWM kód: % × 2,55, a legközelebbi kódra kerekítve.</summary>
    public static byte WastegateCode(int percent) => (byte)Math.Clamp((int)Math.Round(percent * 2.55), 0, 255);

    /// <summary>Fokozat-kód a váltási sablonhoz: 1/2/3/4 = 1 0 2 3.</summary>
    public static string GearCode(int gear) => gear switch { 1 => "1", 2 => "0", 3 => "2", 4 => "3", _ => throw new ArgumentOutOfRangeException(nameof(gear)) };

    /// <summary>Force motor lépések (kód → A), növekvő sorrendben.</summary>
    public static readonly (string Code, double Amps)[] ForceMotorSteps =
        [("5A", 0.1), ("58", 0.2), ("55", 0.3), ("4A", 0.4), ("45", 0.5), ("3A", 0.6), ("2A", 0.7), ("1A", 0.8), ("0A", 0.9), ("05", 1.0)];
}
