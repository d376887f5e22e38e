/*
 * Works out an optional reference band for one measurement id from the current frames and options,
 * or returns null when that id's stream is stale, an active test is running, or no usable band
 * results. Several rules can match the same id, and a later match overwrites an earlier one. Some
 * bands come straight from the options, some are fixed, and others track a companion value plus or
 * minus a tolerance, gated on other readings. Bounds are checked and then converted to display
 * units only at the end.
 */
namespace BelbeVio.Core;

public static class ReferenceRanges
{
    public static ReferenceBand? Get(string id, FrameSet frames, bool metric, ReferenceOptions options, bool activeTest)
    {
        // An id whose own stream is not fresh gets no band at all, even if its companion values
        // are fresh.
        if (!AvailableFresh(id, frames) || activeTest) return null;
        ReferenceBand? band = null;
        string basis = L.Choose("Becsült üzemi referencia; kalibrációhoz állítható", "Estimated operating reference; adjust for calibration");
        if (id == "1-1") band = new(options.CoolantLow, options.CoolantHigh, basis, true);
        if (id == "3-44") band = new(options.TransmissionLow, options.TransmissionHigh, basis, true);
        if (id == "1-32") band = new(options.FuelLow, options.FuelHigh, basis, true);
        if (id == "1-34") band = new(options.IntakeLow, options.IntakeHigh, basis, true);
        // TDC/MDP is a service reference only with a warm engine.
        if (id == "1-55" && AvailableFresh("1-1", frames) && Value("1-1", frames) >= 80)
            band = new(-0.75, -0.25, L.Choose("TDC offset: szerviz-referencia, meleg motor; nem változik a gázpedállal (CARDONE)", "TDC offset: warm-engine service reference; independent of throttle (CARDONE)"), false);
        // A missing 1-38 value makes the lifted comparison false, so no band is built; the
        // freshness of 1-38 itself is not checked here, unlike the rules below.
        if (id == "1-48" && Value("1-38", frames) > 400 && AvailableFresh("1-47", frames) && Value("1-47", frames) is double desiredTiming)
        {
            // The lower bound is clamped at zero, so desired 2 with tolerance 3 gives the band 0
            // to 5.
            band = new(Math.Max(0, desiredTiming - options.TimingTolerance), desiredTiming + options.TimingTolerance,
                L.Choose("Kívánt időzítés körüli követési sáv (állítható)", "Tracking band around desired timing (adjustable)"), false);
        }
        if (id == "1-31" && AvailableFresh("1-17", frames) && Value("1-17", frames) is double desiredEgr)
        {
            band = new(Math.Max(0, desiredEgr - options.EgrTolerance), desiredEgr + options.EgrTolerance,
                L.Choose("Kívánt EGR-nyomás körüli követési sáv (állítható)", "Tracking band around desired EGR pressure (adjustable)"), false);
        }
        if (id == "3-18" && AvailableFresh("3-17", frames) && Value("3-17", frames) is double desiredCurrent)
        {
            band = new(Math.Max(0, desiredCurrent - options.CurrentTolerance), desiredCurrent + options.CurrentTolerance,
                L.Choose("PCS referenciaáram körüli követési sáv (állítható)", "Tracking band around PCS reference current (adjustable)"), false);
        }
        // Ids 1-2 and 3-21 get the fixed 12.8 to 14.8 band only while 1-38 is fresh and above 400.
        if ((id == "1-2" || id == "3-21") && AvailableFresh("1-38", frames) && Value("1-38", frames) > 400)
            band = new(12.8, 14.8, L.Choose("Járó motor töltésének tájékoztató sávja", "Indicative charging range with engine running"), false);
        if ((id == "1-0" || id == "1-3") && AvailableFresh("1-29", frames) && AvailableFresh("1-38", frames)
            && AvailableFresh("1-21", frames) && AvailableFresh("1-8", frames))
        {
            if (Value("1-38", frames) is double rpm && rpm > 400
                && Value("1-29", frames) is double load && Value("1-8", frames) is double baro)
            {
                double? speed = Value("1-21", frames);
                // The blend is zero unless speed is above 5 (a null speed also gives zero); for
                // example, load 32.5 and rpm 1350 give 0.5 times 0.5, which is 0.25.
                double loadBlend = speed > 5 ? Math.Clamp((load - 5) / 55, 0, 1) * Math.Clamp((rpm - 900) / 900, 0, 1) : 0;
                double low = options.BoostLoadLow * loadBlend;
                // The upper bound slides from BoostIdleHigh at blend 0 to BoostLoadHigh at blend
                // 1, while the lower bound rises from 0 to BoostLoadLow.
                double high = options.BoostIdleHigh + (options.BoostLoadHigh - options.BoostIdleHigh) * loadBlend;
                // Only id 1-3 is shifted by the 1-8 value; id 1-0 keeps the unshifted envelope.
                if (id == "1-3") { low += baro; high += baro; }
                band = new(low, high,
                    L.Choose("Becsült terhelési sáv: pedál + fordulat + sebesség + BARO; nem gyári határérték. Turbókésés lehetséges.", "Estimated load envelope: pedal + RPM + speed + BARO; not a factory limit. Allow for turbo lag."), true);
            }
        }
        // NaN, infinite, inverted or zero-width bands are dropped; for example, blend 0 with
        // BoostIdleHigh 0 gives 0 to 0, which returns null.
        return band is { } b && double.IsFinite(b.Low) && double.IsFinite(b.High) && b.High > b.Low
            ? b with { Low = ToDisplayUnit(b.Low, id, metric), High = ToDisplayUnit(b.High, id, metric) } : null;
    }
    static double? Value(string pid, FrameSet frames) => Pids.ById[pid].Compute(frames, true);
    static bool AvailableFresh(string pid, FrameSet frames) => frames.IsFresh(Pids.ById[pid].Stream);
    /// <summary>
    /// Bands are computed in metric units and converted only when metric is false: 80 °C becomes
    /// 176 °F, and kPa is scaled to psi.
    /// </summary>
    static double ToDisplayUnit(double value, string id, bool metric) => metric ? value : Pids.ById[id].UnitMetric switch { "°C" => value*1.8+32, "kPa" => value*0.14504, _ => value };
}
