/*
 * Defines a fixed, static catalogue of live readings and the rules for decoding them. Each PidDef
 * entry ties an id to the stream it reads, a display group, labels, metric and imperial units, a
 * display range, and decimals or a format. Its Compute delegate takes a frame object f and a flag
 * m, reads raw values through f's accessors, scales them and converts units. The helpers return
 * null for null input, so an absent raw value reaches the caller as null, never as zero. ById
 * indexes the catalogue by id, and DefaultDashboard lists ids that all exist in it.
 */
namespace BelbeVio.Core;

/// <summary>The PID catalogue: which stream each reading comes from, how it is decoded and how it is displayed.</summary>
public static class Pids
{
    /// <summary>
    /// Multiplier from kPa to PSI, so 100 kPa gives 14.504 PSI. Kpa multiplies by it for imperial
    /// output. Entry 3-16 divides by it instead, because that entry's scaled raw value is already
    /// its imperial PSI figure and must be turned into kPa when metric output is requested.
    /// </summary>
    private const double PsiPerKpa = 0.14504;
    /// <summary>
    /// Kilometres per mile, used only by Speed. Speed values are scaled to mph first, so 60 mph
    /// becomes 96.54 km/h when metric output is requested.
    /// </summary>
    private const double KmhPerMph = 1.609;

    /// <summary>
    /// Converts a kPa value for display. When m is true the value stays in kPa; when m is false it
    /// is multiplied by PsiPerKpa. A null input stays null, so a missing raw value passes straight
    /// through. Example: 250 kPa becomes 36.26 PSI.
    /// </summary>
    private static double? Kpa(double? kpa, bool m) => kpa is { } a ? (m ? a : a * PsiPerKpa) : null;
    /// <summary>
    /// Converts Celsius for display using c × 1.8 + 32 when m is false, so 90 °C gives 194 °F and
    /// -40 stays -40. When m is true the value is returned unchanged, and null stays null. Entries
    /// pass it values looked up in TempTables, which it therefore treats as Celsius.
    /// </summary>
    private static double? Temp(double? c, bool m) => c is { } a ? (m ? a : a * 1.8 + 32) : null;
    /// <summary>
    /// Unlike Kpa and Temp, the input here is the imperial value. When m is true it multiplies mph
    /// by KmhPerMph; when m is false it returns mph as is. Speed raw values are halved before
    /// reaching this helper, so a raw 120 is 60 mph, or 96.54 km/h for metric.
    /// </summary>
    private static double? Speed(double? mph, bool m) => mph is { } a ? (m ? a * KmhPerMph : a) : null;
    /// <summary>
    /// Scales an optional raw integer by a fixed factor and returns a double, or null when the raw
    /// value is absent. Most Compute delegates are Mul applied to an accessor result, sometimes
    /// wrapped in a unit helper. Example: an engine speed raw value of 80 × 18.75 gives 1500 1/min.
    /// </summary>
    private static double? Mul(int? raw, double k) => raw is { } a ? a * k : null;

    /// <summary>
    /// Short aliases for the three streams. Each entry uses the same alias for its Stream property
    /// and for the accessor calls in its Compute. The id prefix follows the alias: ids starting
    /// with 1 read P, ids starting with 2 read A, and ids starting with 3 read T.
    /// </summary>
    private const StreamId P = StreamId.PcmMain, A = StreamId.PcmAux, T = StreamId.Tcm;

    /// <summary>
    /// Maps a group to its heading by passing a literal to L.T. Only four groups are matched
    /// explicitly. PidGroup.Info, and any other value not listed, falls to the discard arm and gets
    /// the last heading.
    /// </summary>
    public static string GroupName(PidGroup g) => g switch
    {
        PidGroup.Engine => L.T("Motor"),
        PidGroup.Sensors => L.T("Érzékelők"),
        PidGroup.Injection => L.T("Befecskendező szivattyú"),
        PidGroup.Transmission => L.T("Váltó és tempomat"),
        _ => L.T("Azonosítók"),
    };

    /// <summary>
    /// The catalogue, laid out group by group. For most entries the number after the dash is the
    /// one passed to the accessor. 1-0 instead combines 3 and 8, is null unless both are present,
    /// and clamps negatives to 0, so MAP raw 100 and BARO raw 250 give 136 − 96.06 ≈ 39.9 kPa.
    /// Coolant indexes Coolant1 or Coolant0, chosen by f.Bit(P, 35, 0). APP2 and APP3 are inverted:
    /// raw 0 gives 5.02 V. Gear adds 1. 3-44 and 3-16 convert inline, treating their scaled raw
    /// value as °F and PSI.
    /// </summary>
    public static readonly PidDef[] All =
    {
        new() { Id = "1-38", Stream = P, Group = PidGroup.Engine, Name = L.T("Motorfordulatszám"), Short = L.T("Fordulatszám"), UnitMetric = "1/min", Max = 4500, Compute = (f, m) => Mul(f.B(P, 38), 18.75) },
        new() { Id = "1-3", Stream = P, Group = PidGroup.Engine, Name = L.T("Szívócső-nyomás (MAP)"), Short = "MAP", UnitMetric = "kPa", UnitImperial = "PSI", Decimals = 1, Max = 250, MaxImperial = 36, Compute = (f, m) => Kpa(Mul(f.B(P, 3), 1.36), m) },
        new() { Id = "1-0", Stream = P, Group = PidGroup.Engine, Name = L.T("Turbó túlnyomás (számított)"), Short = L.T("Turbónyomás"), UnitMetric = "kPa", UnitImperial = "PSI", Decimals = 1, Max = 150, MaxImperial = 22,
            Compute = (f, m) => f.B(P, 3) is { } mapV && f.B(P, 8) is { } baro
                ? Kpa(Math.Max(0, mapV * 1.36 - (baro + 10.33) / 2.71), m) : null },
        new() { Id = "1-1", Stream = P, Group = PidGroup.Engine, Name = L.T("Hűtőfolyadék-hőmérséklet"), Short = L.T("Hűtővíz"), UnitMetric = "°C", UnitImperial = "°F", Decimals = 1, Min = -40, Max = 130, MinImperial = -40, MaxImperial = 270,
            Compute = (f, m) => f.B(P, 1) is { } raw && f.Bit(P, 35, 0) is { } sel
                ? Temp((sel ? TempTables.Coolant1 : TempTables.Coolant0)[raw], m) : null },
        new() { Id = "1-37", Stream = P, Group = PidGroup.Engine, Name = L.T("Kívánt alapjárat"), UnitMetric = "1/min", Max = 2000, Compute = (f, m) => Mul(f.B(P, 37), 18.75) },
        new() { Id = "1-17", Stream = P, Group = PidGroup.Engine, Name = L.T("EGR kívánt nyomás"), Short = L.T("EGR kívánt"), UnitMetric = "kPa", UnitImperial = "PSI", Decimals = 1, Max = 130, MaxImperial = 19, Compute = (f, m) => Kpa(Mul(f.B(P, 17), 0.5), m) },
        new() { Id = "1-31", Stream = P, Group = PidGroup.Engine, Name = L.T("EGR nyomás"), UnitMetric = "kPa", UnitImperial = "PSI", Decimals = 1, Max = 130, MaxImperial = 19, Compute = (f, m) => Kpa(Mul(f.B(P, 31), 0.5), m) },
        new() { Id = "1-51", Stream = P, Group = PidGroup.Engine, Name = L.T("EGR kitöltési tényező"), Short = L.T("EGR kitöltés"), UnitMetric = "%", Decimals = 1, Compute = (f, m) => Mul(f.B(P, 51), 100.0 / 256) },
        new() { Id = "1-18", Stream = P, Group = PidGroup.Engine, Name = L.T("Wastegate kitöltési tényező"), Short = "Wastegate", UnitMetric = "%", Decimals = 1, Compute = (f, m) => Mul(f.B(P, 18), 100.0 / 256) },
        new() { Id = "1-23", Stream = P, Group = PidGroup.Engine, Name = L.T("Izzítórelé visszajelzés"), Short = L.T("Izzítórelé"), UnitMetric = "V", Decimals = 1, Max = 18, Compute = (f, m) => Mul(f.B(P, 23), 0.1) },
        new() { Id = "1-33", Stream = P, Group = PidGroup.Engine, Name = L.T("Izzítógyertya-feszültség"), Short = L.T("Izzító fesz."), UnitMetric = "V", Decimals = 1, Max = 18, Compute = (f, m) => Mul(f.B(P, 33), 0.1) },
        new() { Id = "1-2", Stream = P, Group = PidGroup.Engine, Name = L.T("Gyújtásfeszültség"), UnitMetric = "V", Decimals = 1, Max = 18, Compute = (f, m) => Mul(f.B(P, 2), 0.1) },

        new() { Id = "1-29", Stream = P, Group = PidGroup.Sensors, Name = L.T("Gázpedál-állás"), Short = L.T("Gázpedál"), UnitMetric = "%", Compute = (f, m) => f.B(P, 29) is { } raw ? Math.Round(raw / 2.56) : null },
        new() { Id = "1-26", Stream = P, Group = PidGroup.Sensors, Name = L.T("Gázpedál-jeladó 1 (APP1)"), Short = "APP1", UnitMetric = "V", Decimals = 2, Max = 5, Compute = (f, m) => Mul(f.B(P, 26), 5.0 / 255) },
        new() { Id = "1-27", Stream = P, Group = PidGroup.Sensors, Name = L.T("Gázpedál-jeladó 2 (APP2)"), Short = "APP2", UnitMetric = "V", Decimals = 2, Max = 5, Compute = (f, m) => f.B(P, 27) is { } raw ? (256 - raw) * 5.0 / 255 : null },
        new() { Id = "1-28", Stream = P, Group = PidGroup.Sensors, Name = L.T("Gázpedál-jeladó 3 (APP3)"), Short = "APP3", UnitMetric = "V", Decimals = 2, Max = 5, Compute = (f, m) => f.B(P, 28) is { } raw ? (256 - raw) * 5.0 / 255 : null },
        new() { Id = "1-8", Stream = P, Group = PidGroup.Sensors, Name = L.T("Légköri nyomás (BARO)"), Short = "BARO", UnitMetric = "kPa", UnitImperial = "PSI", Decimals = 1, Max = 110, MaxImperial = 16, Compute = (f, m) => f.B(P, 8) is { } raw ? Kpa((raw + 10.33) / 2.71, m) : null },
        new() { Id = "3-21", Stream = T, Group = PidGroup.Sensors, Name = L.T("Akkumulátorfeszültség"), Short = L.T("Akku"), UnitMetric = "V", Decimals = 1, Max = 18, Compute = (f, m) => Mul(f.B(T, 21), 0.1) },
        new() { Id = "1-32", Stream = P, Group = PidGroup.Sensors, Name = L.T("Üzemanyag-hőmérséklet"), Short = L.T("Üzemanyag hőm."), UnitMetric = "°C", UnitImperial = "°F", Decimals = 1, Min = -20, Max = 110, MinImperial = 0, MaxImperial = 230,
            Compute = (f, m) => f.B(P, 32) is { } raw ? Temp(TempTables.Fuel[raw], m) : null },
        new() { Id = "1-34", Stream = P, Group = PidGroup.Sensors, Name = L.T("Szívott levegő hőmérséklete"), Short = L.T("Szívott lev."), UnitMetric = "°C", UnitImperial = "°F", Decimals = 1, Min = -40, Max = 100, MinImperial = -40, MaxImperial = 210,
            Compute = (f, m) => f.B(P, 34) is { } raw ? Temp(TempTables.IntakeAir[raw], m) : null },
        new() { Id = "2-9", Stream = A, Group = PidGroup.Sensors, Name = L.T("Referenciafeszültség"), Short = L.T("Ref. fesz."), UnitMetric = "V", Decimals = 2, Max = 2.5, Compute = (f, m) => Mul(f.B(A, 9), 5.0 / 255 / 2) },
        new() { Id = "1-21", Stream = P, Group = PidGroup.Sensors, Name = L.T("Járműsebesség"), Short = L.T("Sebesség"), UnitMetric = "km/h", UnitImperial = "MPH", Max = 180, MaxImperial = 110, Compute = (f, m) => Speed(Mul(f.B(P, 21), 0.5), m) },

        new() { Id = "1-19", Stream = P, Group = PidGroup.Injection, Name = L.T("Befecskendezett mennyiség"), Short = L.T("Üzemanyag"), UnitMetric = "mm³", Decimals = 1, Max = 80, Compute = (f, m) => Mul(f.B(P, 19), 62.5 / 200) },
        new() { Id = "2-15", Stream = A, Group = PidGroup.Injection, Name = L.T("Mennyiség – pedál által kért"), Short = L.T("Kért mennyiség"), UnitMetric = "mm³", Decimals = 1, Max = 80, Compute = (f, m) => Mul(f.B(A, 15), 0.375) },
        new() { Id = "2-16", Stream = A, Group = PidGroup.Injection, Name = L.T("Mennyiség – alapjárat"), UnitMetric = "mm³", Decimals = 1, Max = 80, Compute = (f, m) => Mul(f.B(A, 16), 62.5 / 200) },
        new() { Id = "2-13", Stream = A, Group = PidGroup.Injection, Name = L.T("Mennyiség – tempomat"), UnitMetric = "mm³", Decimals = 1, Max = 80, Compute = (f, m) => Mul(f.B(A, 13), 62.5 / 200) },
        new() { Id = "2-14", Stream = A, Group = PidGroup.Injection, Name = L.T("Mennyiség – max. tranziens"), UnitMetric = "mm³", Decimals = 1, Max = 80, Compute = (f, m) => Mul(f.B(A, 14), 62.5 / 200) },
        new() { Id = "1-47", Stream = P, Group = PidGroup.Injection, Name = L.T("Befecskendezési időpont – kívánt"), Short = L.T("Előbefecsk. kívánt"), UnitMetric = "°", Decimals = 1, Max = 25, Compute = (f, m) => Mul(f.B(P, 47), 0.1) },
        new() { Id = "1-48", Stream = P, Group = PidGroup.Injection, Name = L.T("Befecskendezési időpont – mért"), Short = L.T("Előbefecsk. mért"), UnitMetric = "°", Decimals = 1, Max = 25, Compute = (f, m) => Mul(f.B(P, 48), 0.1) },
        new() { Id = "1-50", Stream = P, Group = PidGroup.Injection, Name = L.T("Szivattyú tényleges időzítése"), Short = L.T("Szivattyú időz."), UnitMetric = "°", Decimals = 2, Min = -10, Max = 20, Compute = (f, m) => Mul(f.SW(P, 50), 22.0 / 250) },
        new() { Id = "1-55", Stream = P, Group = PidGroup.Injection, Name = L.T("TDC eltolás"), UnitMetric = "°", Decimals = 2, Min = -5, Max = 5, Compute = (f, m) => Mul(f.SW(P, 55), 22.0 / 250) },
        new() { Id = "1-53", Stream = P, Group = PidGroup.Injection, Name = L.T("Befecskendezési impulzusszélesség"), Short = L.T("Impulzusszél."), UnitMetric = "ms", Decimals = 2, Max = 20, Compute = (f, m) => Mul(f.W(P, 53), 0.005) },
        new() { Id = "1-46", Stream = P, Group = PidGroup.Injection, Name = L.T("Szivattyú kalibráció"), UnitMetric = "", Format = PidFormat.Raw, Max = 255, Compute = (f, m) => f.B(P, 46) is { } raw ? raw : null },
        new() { Id = "1-22", Stream = P, Group = PidGroup.Injection, Name = L.T("Bütyökjel-kimaradás"), UnitMetric = "db", Max = 255, Compute = (f, m) => f.B(P, 22) is { } raw ? raw : null },
        new() { Id = "1-7", Stream = P, Group = PidGroup.Injection, Name = L.T("Főtengelyjel-kimaradás"), UnitMetric = "db", Max = 255, Compute = (f, m) => f.B(P, 7) is { } raw ? raw : null },

        new() { Id = "3-26", Stream = T, Group = PidGroup.Transmission, Name = L.T("Aktuális fokozat"), Short = L.T("Fokozat"), UnitMetric = "", Min = 1, Max = 4, Compute = (f, m) => f.B(T, 26) is { } raw ? raw + 1 : null },
        new() { Id = "3-44", Stream = T, Group = PidGroup.Transmission, Name = L.T("Váltóolaj-hőmérséklet"), Short = L.T("Váltóolaj"), UnitMetric = "°C", UnitImperial = "°F", Decimals = 1, Min = -40, Max = 150, MinImperial = -40, MaxImperial = 300,
            Compute = (f, m) => f.B(T, 44) is { } raw ? (m ? (raw * 1.35 - 40 - 32) / 1.8 : raw * 1.35 - 40) : null },
        new() { Id = "3-25", Stream = T, Group = PidGroup.Transmission, Name = L.T("Aktuális áttétel"), Short = L.T("Áttétel"), UnitMetric = "", Format = PidFormat.Ratio, Max = 5, Compute = (f, m) => Mul(f.W(T, 25), 1.0 / 16384) },
        new() { Id = "3-51", Stream = T, Group = PidGroup.Transmission, Name = L.T("Váltó bemenő fordulatszám"), Short = L.T("Bemenő ford."), UnitMetric = "1/min", Max = 5000, Compute = (f, m) => Mul(f.SW(T, 51), 0.125) },
        new() { Id = "3-53", Stream = T, Group = PidGroup.Transmission, Name = L.T("Turbinafordulatszám"), Short = L.T("Turbina"), UnitMetric = "1/min", Max = 5000, Compute = (f, m) => Mul(f.SW(T, 53), 0.125) },
        new() { Id = "3-58", Stream = T, Group = PidGroup.Transmission, Name = L.T("Váltó kimenő fordulatszám"), Short = L.T("Kimenő ford."), UnitMetric = "1/min", Max = 5000, Compute = (f, m) => Mul(f.SW(T, 58), 0.125) },
        new() { Id = "3-32", Stream = T, Group = PidGroup.Transmission, Name = L.T("Nyomatékváltó-zár (TCC) csúszás"), Short = L.T("TCC csúszás"), UnitMetric = "1/min", Min = -500, Max = 1000, Compute = (f, m) => Mul(f.SW(T, 32), 0.125) },
        new() { Id = "3-23", Stream = T, Group = PidGroup.Transmission, Name = L.T("TCC PWM szelep kitöltés"), Short = "TCC PWM", UnitMetric = "%", Decimals = 1, Compute = (f, m) => Mul(f.W(T, 23), 100.0 / 65536) },
        new() { Id = "3-16", Stream = T, Group = PidGroup.Transmission, Name = L.T("Nyomatékjel-nyomás"), UnitMetric = "kPa", UnitImperial = "PSI", Decimals = 1, Max = 1500, MaxImperial = 220, Compute = (f, m) => f.B(T, 16) is { } raw ? (m ? raw / PsiPerKpa : raw) : null },
        new() { Id = "3-19", Stream = T, Group = PidGroup.Transmission, Name = L.T("Nyomásszabályzó (PCS) kitöltés"), Short = L.T("PCS kitöltés"), UnitMetric = "%", Decimals = 1, Compute = (f, m) => Mul(f.B(T, 19), 100.0 / 256) },
        new() { Id = "3-17", Stream = T, Group = PidGroup.Transmission, Name = L.T("PCS referenciaáram"), UnitMetric = "A", Decimals = 2, Max = 5, Compute = (f, m) => Mul(f.B(T, 17), 10.0 / 2 / 256) },
        new() { Id = "3-18", Stream = T, Group = PidGroup.Transmission, Name = L.T("PCS visszamért áram"), UnitMetric = "A", Decimals = 2, Max = 5, Compute = (f, m) => Mul(f.B(T, 18), 10.0 / 2 / 256) },
        new() { Id = "3-40", Stream = T, Group = PidGroup.Transmission, Name = L.T("3-2 PWM szelep kitöltés"), Short = "3-2 PWM", UnitMetric = "%", Decimals = 1, Compute = (f, m) => Mul(f.B(T, 40), 100.0 / 256) },
        new() { Id = "3-33", Stream = T, Group = PidGroup.Transmission, Name = L.T("Utolsó 1-2 váltás ideje"), UnitMetric = "s", Decimals = 2, Max = 6.4, Compute = (f, m) => Mul(f.B(T, 33), 25.0 / 1000) },
        new() { Id = "3-34", Stream = T, Group = PidGroup.Transmission, Name = L.T("Utolsó 2-3 váltás ideje"), UnitMetric = "s", Decimals = 2, Max = 6.4, Compute = (f, m) => Mul(f.B(T, 34), 25.0 / 1000) },
        new() { Id = "3-29", Stream = T, Group = PidGroup.Transmission, Name = L.T("1-2 váltás időeltérése (kívánt/tényleges)"), Short = L.T("1-2 eltérés"), UnitMetric = "s", Decimals = 2, Max = 6.4, Compute = (f, m) => Mul(f.B(T, 29), 25.0 / 1000) },
        new() { Id = "3-30", Stream = T, Group = PidGroup.Transmission, Name = L.T("2-3 váltás időeltérése (kívánt/tényleges)"), Short = L.T("2-3 eltérés"), UnitMetric = "s", Decimals = 2, Max = 6.4, Compute = (f, m) => Mul(f.B(T, 30), 25.0 / 1000) },
        new() { Id = "1-39", Stream = P, Group = PidGroup.Transmission, Name = L.T("Tempomat célsebesség"), Short = L.T("Tempomat cél"), UnitMetric = "km/h", UnitImperial = "MPH", Max = 180, MaxImperial = 110, Compute = (f, m) => Speed(Mul(f.B(P, 39), 0.5), m) },
        new() { Id = "1-40", Stream = P, Group = PidGroup.Transmission, Name = L.T("Tempomat sebességeltérés"), Short = L.T("Tempomat eltérés"), UnitMetric = "km/h", UnitImperial = "MPH", Max = 40, MaxImperial = 25, Compute = (f, m) => Speed(Mul(f.B(P, 40), 0.5), m) },

        new() { Id = "1-57", Stream = P, Group = PidGroup.Info, Name = L.T("Motor üzemideje (indítás óta)"), Short = L.T("Üzemidő"), UnitMetric = "", Format = PidFormat.Duration, Max = 6553, Compute = (f, m) => Mul(f.W(P, 57), 0.1) },
        new() { Id = "1-42", Stream = P, Group = PidGroup.Info, Name = L.T("Aktív hibakódok száma"), Short = L.T("Aktív DTC"), UnitMetric = "db", Max = 20, Compute = (f, m) => f.B(P, 42) is { } raw ? raw : null },
        new() { Id = "1-45", Stream = P, Group = PidGroup.Info, Name = L.T("PCM kalibráció-azonosító"), Short = L.T("PCM kalib."), UnitMetric = "", Format = PidFormat.Raw, Max = 65535, Compute = (f, m) => f.W(P, 45) is { } raw ? raw : null },
        new() { Id = "3-39", Stream = T, Group = PidGroup.Info, Name = L.T("Váltó kalibráció-azonosító"), Short = L.T("Váltó kalib."), UnitMetric = "", Format = PidFormat.Raw, Max = 65535, Compute = (f, m) => f.W(T, 39) is { } raw ? raw : null },
    };

    /// <summary>
    /// Id lookup built once from All. It must stay declared after All, because static field
    /// initializers run in textual order, and All would otherwise still be null here. ToDictionary
    /// throws ArgumentNullException for a null source and ArgumentException for a duplicate key, so
    /// every Id in All must be unique. Either exception surfaces as a TypeInitializationException
    /// on first use of Pids.
    /// </summary>
    public static readonly Dictionary<string, PidDef> ById = All.ToDictionary(p => p.Id);

    /// <summary>The default contents of the dashboard view's six gauge slots.</summary>
    public static readonly string[] DefaultDashboard = { "1-38", "1-0", "1-1", "1-19", "1-48", "3-44" };
}
