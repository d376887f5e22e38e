using System;

namespace BelbeVio.Core;

/// <summary>
/// Egy PID leírása: azonosító, csatorna, csoport, név, mértékegységek, kijelzési tartomány
/// és a keretekből számoló függvény.
/// </summary>
public sealed class PidDef
{
    public required string Id { get; init; }            // GM hivatalos neve, pl. TPS_Volts
    public required StreamId Stream { get; init; }
    public required PidGroup Group { get; init; }
    public required string Name { get; init; }
    public string? Short { get; init; }
    public string UnitMetric { get; init; } = "";       // metrikus mértékegység
    public string? UnitImperial { get; init; }           // angolszász mértékegység; ha nincs, a metrikus érvényes
    /// <summary>Az érték kiszámítása a keretekből.</summary>
    public required Func<FrameSet, bool, double?> Compute { get; init; }
    public int Decimals { get; init; }
    public PidFormat Format { get; init; }

    /// <summary>Kijelzési tartomány alsó határa.</summary>
    public double Min { get; init; }

    /// <summary>Kijelzési tartomány felső határa.</summary>
    public double Max { get; init; } = 100;

    /// <summary>Alsó határ angolszász egységekben; ha nincs megadva, a Min érvényes.</summary>
    public double? MinImperial { get; init; }

    /// <summary>Felső határ angolszász egységekben; ha nincs megadva, a Max érvényes.</summary>
    public double? MaxImperial { get; init; }

    /// <summary>Rövid név, ha van; különben a teljes név.</summary>
    public string ShortName => Short ?? Name;

    /// <summary>
    /// Only the "db" unit goes through L.Choose; other units are returned as stored.
    /// </summary>
    public string Unit(bool metric)
    {
        var u = metric ? UnitMetric : (UnitImperial ?? UnitMetric);
        return u == "db" ? L.Choose("db", "count") : u;
    }

    /// <summary>
    /// Each imperial bound falls back to its metric bound on its own.
    /// </summary>
    public double RangeMin(bool metric) => metric ? Min : (MinImperial ?? Min);

    public double RangeMax(bool metric) => metric ? Max : (MaxImperial ?? Max);

    /// <summary>Az érték szöveges alakja a beállított formátum szerint.</summary>
    public string FormatValue(double? v)
    {
        if (v is null) return "–";
        // A felület kultúrája szerinti formázás.
        var culture = L.Culture;
        // Decimals applies only to the default format. Ratio 14.7 gives "14.70 : 1". Duration
        // 3725.4 s is rounded to 3725 and shows as "01:02:05". "hh" shows only the hours within a
        // day, so 90000 s shows as "01:00:00".
        return Format switch
        {
            PidFormat.Ratio    => v.Value.ToString("0.00", culture) + " : 1",
            PidFormat.Duration => TimeSpan.FromSeconds(Math.Round(v.Value))
                                          .ToString(@"hh\:mm\:ss", culture),
            _                  => v.Value.ToString($"F{Decimals}", culture)
        };
    }
}
