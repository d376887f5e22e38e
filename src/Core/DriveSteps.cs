/*
 * Defines the guided drive procedure as eight ordered steps, each with a key, localized title,
 * instruction, expected-result text and a duration in seconds. Matches checks the latest frames
 * and decides whether a step's observation conditions hold right now. The keys in the switch must
 * stay identical to the keys in Create: any key not listed there never matches.
 */
namespace BelbeVio.Core;
public sealed record DriveStep(string Key, string Title, string Instruction, string Expected, int Seconds);
public static class DriveSteps
{
    /// <summary>
    /// Builds a new array on each call and resolves every text with L.Choose at that moment, so the
    /// steps follow the language active when Create is called.
    /// </summary>
    public static DriveStep[] Create() =>
    [
        new("key_on",L.Choose("Gyújtás BE, motor áll","Ignition ON, engine OFF"),L.Choose("Álló autó, P/N, rögzítőfék. Kapcsold be a gyújtást, még ne indíts.","Vehicle stationary, P/N, parking brake. Turn ignition on; do not start yet."),L.Choose("Fordulat <100, sebesség <1 km/h. MAP és BARO közel egyezzen; hideg hőmérsékletek a környezethez hasonlíthatók.","RPM <100, speed <1 km/h. Compare MAP with BARO; compare cold temperatures with ambient."),5),
        new("start",L.Choose("Indítsd be a motort","Start the engine"),L.Choose("Várd meg az izzítás végét, majd indíts. Ne adj gázt.","Wait for the glow cycle, then start. Do not press the accelerator."),L.Choose("A fordulat 400 fölé emelkedik; az indítás alatti feszültségesés és az időzítés a logban vizsgálható.","RPM rises above 400; inspect cranking voltage and timing in the log."),3),
        new("warmup",L.Choose("Bemelegítés","Warm up"),L.Choose("Melegítsd be kíméletesen a motort, normál közlekedéssel. Nincs előírt gyorsítás vagy sebesség.","Warm the engine gently with normal driving. No prescribed acceleration or speed."),L.Choose("Hűtővíz legalább 80 °C. Ha ez nem érhető el, a lépés kihagyása naplózható.","Coolant at least 80 °C. If unavailable, record this step as skipped."),5),
        new("idle",L.Choose("Meleg alapjárat","Warm idle"),L.Choose("Biztonságos helyen állj meg, P/N és rögzítőfék. Engedd el a gázpedált.","Stop in a safe place, select P/N and apply parking brake. Release the accelerator."),L.Choose("Legalább 80 °C hűtővíz és 20 s stabil alapjárat. Hasonlítsd össze a kívánt/mért időzítést, alapjáratot és TDC-eltolást.","Coolant at least 80 °C and 20 s idle. Compare desired/actual timing, idle speed and TDC offset."),20),
        new("cruise",L.Choose("Egyenletes haladás","Steady cruise"),L.Choose("Megengedett, biztonságos sebességgel haladj egyenletesen; utas kezelje a programot. Nem szükséges tempomat.","Maintain a safe, legal steady speed; a passenger operates the program. Cruise control is optional."),L.Choose("Legalább 30 km/h, 20 s egyenletes haladás. Fordulat, fokozat, MAP, TCC és időzítés összevetése.","At least 30 km/h, 20 s steady cruise. Compare RPM, gear, MAP, TCC and timing."),20),
        new("acceleration",L.Choose("Mérsékelt gyorsítás","Moderate acceleration"),L.Choose("Ha a forgalom engedi, adj mérsékelt gázt. Nem kell padlógáz, és ne lépd túl a sebességhatárt. Szükség esetén hagyd ki.","If traffic permits, accelerate moderately. No full throttle; stay within speed limits. Skip if necessary."),L.Choose("Pedál ≥25%, sebesség >10 km/h és fordulat >1000, növekvő sebességgel összefüggően 5 s. A turbónyomás terheléstől és késéstől függ.","Pedal ≥25%, speed >10 km/h, RPM >1000 and rising speed for 5 s. Boost depends on load and lag."),5),
        new("coast",L.Choose("Gázelvétel","Lift off"),L.Choose("Biztonságos szakaszon engedd el a gázt. Maradjon sebességben; ne kapcsold le a gyújtást. A forgalom szerint fékezz.","Release the accelerator where safe. Remain in gear; keep ignition on. Brake as traffic requires."),L.Choose("Pedál <5%, sebesség >15 km/h, 8 s. A nyomás, befecskendezés és TCC változása vizsgálható.","Pedal <5%, speed >15 km/h for 8 s. Inspect pressure, fueling and TCC changes."),8),
        new("finish_idle",L.Choose("Megállás és záró alapjárat","Stop and final idle"),L.Choose("Állj meg biztonságosan. P/N, rögzítőfék, gáz elengedve. A mentés automatikus.","Stop safely. P/N, parking brake, accelerator released. Recording saves automatically."),L.Choose("20 s alapjárat, majd a csomag ZIP-ként exportálható. A teszt nem indít aktív vezérlést.","20 s idle, then export the ZIP package. This procedure sends no actuator commands."),20)
    ];
    /// <summary>
    /// previousSpeed is used only by "cruise" and speedTrend only by "acceleration". Because
    /// speedTrend defaults to 0, "acceleration" cannot match unless the caller passes a trend above
    /// 0.5.
    /// </summary>
    public static bool Matches(string key, FrameSet frames, double? previousSpeed, double speedTrend = 0)
    {
        // Unavailable values become NaN, and every comparison with NaN is false, so a condition
        // that depends on a missing PID fails instead of matching.
        double V(string id) => Pids.ById[id].Compute(frames, true) ?? double.NaN;
        // Every condition reads PcmMain values, so while that stream is stale no step can match.
        if (!frames.IsFresh(StreamId.PcmMain)) return false;
        var rpm = V("1-38"); var speed = V("1-21"); var tps = V("1-29");
        // Example: speed 62, previousSpeed 61, rpm 1500 and tps 20 matches "cruise" because 62 ≥
        // 30 and |62−61| = 1 < 2. With previousSpeed null, "cruise" is false. "finish_idle" is
        // "idle" without the 1-1 ≥ 80 check.
        return key switch
        {
            "key_on" => rpm < 100 && speed < 1,
            "start" => rpm > 400 && speed < 1,
            "warmup" => rpm > 400 && V("1-1") >= 80,
            "idle" => rpm > 400 && rpm < 1000 && speed < 1 && tps < 5 && V("1-1") >= 80,
            "finish_idle" => rpm > 400 && rpm < 1000 && speed < 1 && tps < 5,
            "cruise" => rpm > 400 && speed >= 30 && tps < 40 && previousSpeed is { } p && Math.Abs(speed - p) < 2,
            "acceleration" => rpm > 1000 && speed > 10 && tps >= 25 && speedTrend > .5,
            "coast" => rpm > 400 && speed > 15 && tps < 5,
            _ => false
        };
    }
}
