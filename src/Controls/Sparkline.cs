using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using BelbeVio.State;

namespace BelbeVio.Controls;

/// <summary>
/// Apró vonaldiagram egy PidValue előzményeiről, mögötte a referenciasávval áttetsző területként.
/// Az előzmény minden új mintánál (Version) újrarajzolódik.
/// </summary>
public sealed class Sparkline : FrameworkElement {
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(PidValue), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Color), typeof(Sparkline),
            new FrameworkPropertyMetadata(Color.FromRgb(0x38, 0xBD, 0xF8), FrameworkPropertyMetadataOptions.AffectsRender));

    public PidValue? Source { get => (PidValue?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Color Stroke { get => (Color)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    private readonly double[] _values = new double[PidValue.HistoryLength];
    private readonly double[] _low = new double[PidValue.HistoryLength];
    private readonly double[] _high = new double[PidValue.HistoryLength];

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var s = (Sparkline)d;
        if (e.OldValue is PidValue o) o.PropertyChanged -= s.OnValueChanged;
        if (e.NewValue is PidValue n) n.PropertyChanged += s.OnValueChanged;
        s.InvalidateVisual();
    }

    private void OnValueChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(PidValue.Version)) InvalidateVisual();
    }

    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 80 : available.Width,
        double.IsInfinity(available.Height) ? 22 : available.Height);

    protected override void OnRender(DrawingContext dc) {
        var p = Source;
        double W = ActualWidth, H = ActualHeight;
        // Átlátszó háttér, hogy az egész terület egérrel elérhető legyen (tooltip).
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));
        if (p is null || W < 4 || H < 4) return;
        int n = p.CopyHistory(_values);
        p.CopyReferenceHistory(_low, _high);
        if (n < 2) return;

        // A függőleges skála a minták és a sáv határai közé igazodik.
        double min = double.MaxValue, max = double.MinValue;
        for (int i = 0; i < n; i++) {
            min = Math.Min(min, _values[i]); max = Math.Max(max, _values[i]);
            if (!double.IsNaN(_low[i])) { min = Math.Min(min, _low[i]); max = Math.Max(max, _high[i]); }
        }
        if (max - min < 1e-9) { min -= 1; max += 1; }
        // A legújabb minta a jobb szélen van; rövid előzmény jobbra igazodik.
        int offset = PidValue.HistoryLength - n;
        double X(int i) => W * (offset + i) / (PidValue.HistoryLength - 1);
        double Y(double v) => H - 1 - (H - 2) * (v - min) / (max - min);

        // Referenciasáv: minden összefüggő, sávval bíró szakasz egy sokszög.
        var band = new StreamGeometry();
        using (var g = band.Open()) {
            for (int i = 0; i < n;) {
                if (double.IsNaN(_low[i])) { i++; continue; }
                int j = i;
                while (j + 1 < n && !double.IsNaN(_low[j + 1])) j++;
                g.BeginFigure(new Point(X(i), Y(_high[i])), true, true);
                for (int k = i + 1; k <= j; k++) g.LineTo(new Point(X(k), Y(_high[k])), false, false);
                for (int k = j; k >= i; k--) g.LineTo(new Point(X(k), Y(_low[k])), false, false);
                i = j + 1;
            }
        }
        band.Freeze();
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x30, 0x34, 0xD3, 0x99)), null, band);

        var line = new StreamGeometry();
        using (var g = line.Open()) {
            g.BeginFigure(new Point(X(0), Y(_values[0])), false, false);
            for (int i = 1; i < n; i++) g.LineTo(new Point(X(i), Y(_values[i])), true, true);
        }
        line.Freeze();
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Stroke), 1.4) { LineJoin = PenLineJoin.Round }, line);
    }
}
