/*
 * Draws a circular-arc gauge for a PidValue bound through Source. It draws a 240° track starting
 * at 150°, an optional reference band and eleven ticks, then a filled arc and a dot at the value,
 * the value text with its unit in the middle, and min/max labels under the arc ends. Setting
 * Source moves the PropertyChanged subscription from the old value to the new one and resets the
 * animated position. OnRender maps each value to 0..1 of the Min..Max range and eases the drawn
 * position toward it, queuing more renders until it settles.
 */
using System.Windows;
using System.Windows.Media;
using BelbeVio.Core;
using BelbeVio.State;

namespace BelbeVio.Controls;

public sealed class ArcGauge : FrameworkElement {
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(PidValue), typeof(ArcGauge),
            new FrameworkPropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Color), typeof(ArcGauge),
            new FrameworkPropertyMetadata(Color.FromRgb(0xFF, 0x8A, 0x1F),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public PidValue? Source {
        get => (PidValue?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Color Accent { get => (Color)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    private static readonly Typeface NumFace = new(new FontFamily("Bahnschrift"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface UiFace = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);
    private static readonly Brush Track = Frozen(new SolidColorBrush(Color.FromRgb(0x27, 0x2E, 0x3A)));
    private static readonly Brush TickBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x3A, 0x43, 0x52)));
    private static readonly Brush TextBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xE9, 0xED, 0xF2)));
    private static readonly Brush Text3 = Frozen(new SolidColorBrush(Color.FromRgb(0x66, 0x71, 0x83)));

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>
    /// Unsubscribing the old value stops it from repainting this gauge after it is replaced.
    /// Resetting _shown to NaN makes the next render jump straight to the new value instead of
    /// animating from the previous one.
    /// </summary>
    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var g = (ArcGauge)d;
        if (e.OldValue is PidValue o) o.PropertyChanged -= g.OnValueChanged;
        if (e.NewValue is PidValue n) n.PropertyChanged += g.OnValueChanged;
        g._shown = double.NaN;
        g.InvalidateVisual();
    }

    /// <summary>
    /// Only these three property names repaint; changes reported under any other name are ignored.
    /// </summary>
    private void OnValueChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName is nameof(PidValue.Version) or nameof(PidValue.Unit) or nameof(PidValue.Reference))
            InvalidateVisual();
    }

    /// <summary>
    /// NaN means no position has been drawn yet, so OnRender snaps to the target instead of easing.
    /// </summary>
    private double _shown = double.NaN;   // renderelt normalizált érték (animációhoz)

    /// <summary>
    /// Under unbounded space the gauge asks for 220×180; otherwise it takes all the space offered.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 220 : available.Width,
        double.IsInfinity(available.Height) ? 180 : available.Height);

    /// <summary>Ouverture-szerű ív: 150°-tól 390° (=30°) felé, balról lentről egyenletesen.</summary>
    protected override void OnRender(DrawingContext dc) {
        PidValue? p = Source;
        double W = ActualWidth, H = ActualHeight;
        // Below 40 px in either dimension nothing is drawn at all.
        if (W < 40 || H < 40) return;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // The radius must fit the width with 8 px per side and the height with room under the arc
        // ends. For 220×180: min(102, 170/1.72≈98.8) gives 98.8. The arc's top at 270° then lands
        // 8 px from the top edge.
        double r = Math.Min(W / 2 - 8, (H - 10) / 1.72);
        var center = new Point(W / 2, 8 + r);
        // The stroke is 12% of the radius but never thinner than 7, e.g. 11.9 for r=98.8.
        double th = Math.Max(7, r * .12);

        // With Y pointing down, angles run clockwise from +X. So 150° is lower left, and the sweep
        // passes over the top to 390° (=30°) at lower right.
        DrawArc(dc, center, r, 150, 240, new Pen(Track, th) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

        ReferenceBand? band = p?.Reference;
        // Max > Min guards the division. Example: Min 0, Max 100, Low 20, High 60 gives a=0.2,
        // b=0.6, an arc from 198° sweeping 96°. If High < Low the sweep is negative and DrawArc
        // skips it.
        if (band != null && p!.Max > p.Min) {
            double a = Math.Clamp((band.Low - p.Min) / (p.Max - p.Min), 0, 1);
            double b = Math.Clamp((band.High - p.Min) / (p.Max - p.Min), 0, 1);
            DrawArc(dc, center, r + th * .7, 150 + 240 * a, 240 * (b - a), new Pen(Brushes.MediumSpringGreen, 4));
        }

        // skála-pontok (11 db, nagyobb minden 5.-nél)
        for (int i = 0; i <= 10; i++) {
            double ang = (150 + 240 * i / 10.0) * Math.PI / 180;
            // Ticks start 5 px inside the track's inner edge and run inward.
            double rr = r - th / 2 - 5;
            // i = 0, 5 and 10 are the major ticks, 7 px long and 2 px wide.
            double len = i % 5 == 0 ? 7 : 4;
            dc.DrawLine(new Pen(TickBrush, i % 5 == 0 ? 2 : 1),
                new Point(center.X + rr * Math.Cos(ang), center.Y + rr * Math.Sin(ang)),
                new Point(center.X + (rr - len) * Math.Cos(ang), center.Y + (rr - len) * Math.Sin(ang)));
        }

        double? v = p?.Value;
        // Without a value or a valid range, _shown is left unchanged and only the track, band,
        // ticks and text appear.
        if (v.HasValue && p != null && p.Max > p.Min) {
            double target = Math.Clamp((v.Value - p.Min) / (p.Max - p.Min), 0, 1);
            // Each render closes 60% of the gap: 0 → 1 goes 0.6, 0.84, 0.936. Until the gap is
            // below 0.001 another render is queued, so it settles without a later change.
            _shown = double.IsNaN(_shown) ? target : _shown + (target - _shown) * .6;
            if (Math.Abs(target - _shown) > .001) Dispatcher.InvokeAsync(InvalidateVisual, System.Windows.Threading.DispatcherPriority.Background);
            // Below 0.002 the filled arc is skipped, but the dot is still drawn.
            if (_shown > .002) {
                // A horizontal gradient runs from the accent at full opacity to its lightened
                // tint.
                var grad = new LinearGradientBrush(Color.FromArgb(255, Accent.R, Accent.G, Accent.B),
                    Lighten(Accent), 0);
                DrawArc(dc, center, r, 150, 240 * _shown,
                    new Pen(grad, th) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            }
            // mutató
            double ag = (150 + 240 * _shown) * Math.PI / 180;
            // The dot sits on the track's centre line with a radius of 0.32 of the stroke.
            dc.DrawEllipse(TextBrush, null, new Point(center.X + r * Math.Cos(ag), center.Y + r * Math.Sin(ag)),
                th * .32, th * .32);
        }

        // középső érték + egység
        string text = p?.Text ?? "–";
        // The font is 42% of the radius, kept within 16..54. Text over six characters shrinks
        // proportionally, e.g. eight characters scale it by 0.75.
        double fs = Math.Clamp(r * .42, 16, 54);
        if (text.Length > 6) fs *= 6.0 / text.Length;
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            NumFace, fs, TextBrush, dpi);
        dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2 - r * .05));

        var fu = new FormattedText(p?.Unit ?? "", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, UiFace, Math.Clamp(r * .13, 10, 15), Text3, dpi);
        dc.DrawText(fu, new Point(center.X - fu.Width / 2, center.Y + ft.Height / 2 - r * .02));

        // skála-címkék: min (bal alul) és max (jobb alul)
        if (p != null) {
            var f1 = new FormattedText(Fmt(p.Min), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, UiFace, 10.5, Text3, dpi);
            var f2 = new FormattedText(Fmt(p.Max), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, UiFace, 10.5, Text3, dpi);
            // sin 150° = 0.5, so the labels sit r/2 below the centre, clear of the stroke. 390°
            // mirrors 150° horizontally.
            double ay = center.Y + r * Math.Sin(150 * Math.PI / 180) + th / 2 + 4;
            dc.DrawText(f1, new Point(center.X + r * Math.Cos(150 * Math.PI / 180) - f1.Width / 2, ay));
            dc.DrawText(f2, new Point(center.X + r * Math.Cos(390 * Math.PI / 180) - f2.Width / 2, ay));
        }
    }

    /// <summary>
    /// Magnitudes of 100 or more and whole numbers get no decimals; others get at most one.
    /// Examples: 150.4 → 150, 7 → 7, 3.14 → 3.1.
    /// </summary>
    private static string Fmt(double v) =>
        Math.Abs(v) >= 100 || v == Math.Floor(v) ? v.ToString("0") : v.ToString("0.#");

    /// <summary>
    /// Each channel moves 35% toward 255. For the default accent, G goes 138 + 117·0.35 = 178.95,
    /// truncated to 178.
    /// </summary>
    private static Color Lighten(Color c) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * .35), (byte)(c.G + (255 - c.G) * .35), (byte)(c.B + (255 - c.B) * .35));

    private static void DrawArc(DrawingContext dc, Point c, double r, double startDeg, double sweepDeg, Pen pen) {
        // Sweeps of 0.01° or less, including negative ones, draw nothing.
        if (sweepDeg <= .01) return;
        double a1 = startDeg * Math.PI / 180, a2 = (startDeg + sweepDeg) * Math.PI / 180;
        var p1 = new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1));
        var p2 = new Point(c.X + r * Math.Cos(a2), c.Y + r * Math.Sin(a2));
        var geo = new StreamGeometry();
        using (var gc = geo.Open()) {
            gc.BeginFigure(p1, false, false);
            // ArcTo chooses between two arcs through the same endpoints. Without isLargeArc above
            // 180°, the 240° track would come out as its 120° complement.
            gc.ArcTo(p2, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
