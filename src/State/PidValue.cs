/*
 * Holds the live reading of one PID for data binding. Update computes the value from a frame set,
 * looks up its reference band, formats the text and appends the value with the band bounds to
 * three parallel 150-slot ring buffers. RefreshReference re-evaluates only the band, while
 * ApplyUnits and Clear empty the history by resetting its count. Version is bumped on each Update
 * and Clear so listeners can spot a new sample, and the two Copy methods unroll the ring from
 * oldest to newest.
 */
using BelbeVio.Core;

namespace BelbeVio.State;

/// <summary>One observable PID. The numeric value and the preformatted string change together.</summary>
public sealed class PidValue : Observable
{
    public const int HistoryLength = 150;

    public PidValue(Core.PidDef def) => Def = def;

    public Core.PidDef Def { get; }
    public string Name => L.T(Def.Name);
    public string ShortName => L.T(Def.ShortName);
    public string Group => L.T(Core.Pids.GroupName(Def.Group));

    private double? _value;
    /// <summary>
    /// Null means the definition gave no reading for the current frames.
    /// </summary>
    public double? Value { get => _value; private set => Set(ref _value, value); }

    private string _text = "–";
    public string Text { get => _text; private set => Set(ref _text, value); }

    private string _unit = "";
    public string Unit { get => _unit; private set => Set(ref _unit, value); }

    /// <summary>
    /// The range stays at 0–100 until ApplyUnits loads the unit-specific limits.
    /// </summary>
    private double _min, _max = 100;
    public double Min { get => _min; private set => Set(ref _min, value); }
    public double Max { get => _max; private set => Set(ref _max, value); }

    private int _version;
    /// <summary>
    /// Bumped on every Update, even when Value and Text are unchanged, so a repeated identical
    /// reading still counts as a new sample.
    /// </summary>
    public int Version { get => _version; private set => Set(ref _version, value); }

    /// <summary>
    /// This is a plain auto-property, so each setter site raises the change notifications for it
    /// and its two derived texts by hand.
    /// </summary>
    public Core.ReferenceBand? Reference { get; private set; }
    public string ReferenceText
    {
        get
        {
            var r = Reference;
            return r is null
                ? L.Choose("Nincs érvényes referencia", "No valid reference")
                : string.Format(L.Culture, "{0:0.##}–{1:0.##} {2} · {3}", r.Low, r.High, Unit,
                                r.IsEstimate ? L.Choose("becslés", "estimate") : L.Choose("referencia", "reference"));
        }
    }
    public string ReferenceHelp => Reference?.Description ??
        L.Choose("Nincs friss adat, aktív teszt fut, vagy ehhez a jelhez nincs értelmes normál sáv.",
                 "Data is stale, an active test is running, or no meaningful normal band exists for this signal.");

    public void ApplyUnits(bool metric)
    {
        Unit = Def.Unit(metric);
        Min = Def.RangeMin(metric);
        Max = Def.RangeMax(metric);
        // Only the count is reset, which makes the old samples unreachable, so a chart never mixes
        // readings taken in two unit systems.
        _histCount = 0;
    }

    public void Update(Core.FrameSet frames, bool metric)
    {
        double? v = Def.Compute(frames, metric);
        var st = AppState.I;
        // The band is assigned and announced before Value changes, so handlers reacting to Value
        // already see the band for this sample.
        Reference = Core.ReferenceRanges.Get(Def.Id, frames, metric, st.Settings.References, st.ControlActive);
        Raise(nameof(Reference));
        Raise(nameof(ReferenceText));
        Raise(nameof(ReferenceHelp));
        Value = v;
        Text = Def.FormatValue(v);
        // A null reading updates Value and Text but adds no history point, so gaps are skipped
        // rather than stored.
        if (v is double d)
        {
            _history[_histHead] = d;
            // NaN marks a sample that had no band, one slot per value slot.
            _rangeLow[_histHead] = Reference?.Low ?? double.NaN;
            _rangeHigh[_histHead] = Reference?.High ?? double.NaN;
            // The head wraps, so after slot 149 the next sample goes to 0 and overwrites the
            // oldest.
            _histHead = (_histHead + 1) % HistoryLength;
            if (_histCount < HistoryLength) _histCount++;
        }
        Version++;
    }

    /// <summary>Re-evaluate only the evidence policy; keeps the last reading intact.</summary>
    public void RefreshReference(Core.FrameSet frames, bool metric)
    {
        var st = AppState.I;
        var r = Core.ReferenceRanges.Get(Def.Id, frames, metric, st.Settings.References, st.ControlActive);
        // Notifications go out only when the band differs, which avoids rebinding on every frame.
        if (r != Reference)
        {
            Reference = r;
            Raise(nameof(Reference));
            Raise(nameof(ReferenceText));
            Raise(nameof(ReferenceHelp));
        }
    }

    public void Clear()
    {
        Reference = null;
        Raise(nameof(Reference));
        Raise(nameof(ReferenceText));
        Raise(nameof(ReferenceHelp));
        Value = null;
        Text = "–";
        _histCount = 0;
        Version++;
    }

    private readonly double[] _history = new double[HistoryLength];
    private readonly double[] _rangeLow = new double[HistoryLength];
    private readonly double[] _rangeHigh = new double[HistoryLength];
    private int _histCount, _histHead;

    /// <summary>Oldest → newest; returns the number of valid points copied.</summary>
    public int CopyHistory(double[] target)
    {
        // Ring buffer: the oldest sample is at (head - count) mod len.
        int start = (_histHead - _histCount + HistoryLength) % HistoryLength;
        // Example: head 10 and count 150 give start 10, reading slots 10–149 and then 0–9. The
        // target must hold at least the returned count, at most 150.
        for (int i = 0; i < _histCount; i++)
            target[i] = _history[(start + i) % HistoryLength];
        return _histCount;
    }

    public int CopyReferenceHistory(double[] low, double[] high)
    {
        // Uses the same start as CopyHistory, so low[i] and high[i] line up with the value at the
        // same index.
        int start = (_histHead - _histCount + HistoryLength) % HistoryLength;
        for (int i = 0; i < _histCount; i++)
        {
            int index = (start + i) % HistoryLength;
            low[i] = _rangeLow[index];
            high[i] = _rangeHigh[index];
        }
        return _histCount;
    }
}
