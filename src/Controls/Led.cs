using System.Windows;
using System.Windows.Media;

namespace BelbeVio.Controls;

/// <summary>
/// Kis állapotjelző pont: be = OnColor-ral kitöltve, ki = halvány kitöltés, null (nincs adat) = üres
/// gyűrű.
/// </summary>
public sealed class Led : FrameworkElement {
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool?), typeof(Led),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OnColorProperty =
        DependencyProperty.Register(nameof(OnColor), typeof(Color), typeof(Led),
            new FrameworkPropertyMetadata(Color.FromRgb(0xFF, 0x8A, 0x1F), FrameworkPropertyMetadataOptions.AffectsRender));

    public bool? IsOn { get => (bool?)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public Color OnColor { get => (Color)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }

    private static readonly Brush Dim = Frozen(new SolidColorBrush(Color.FromRgb(0x3A, 0x43, 0x52)));
    private static readonly Pen Ring = Frozen(new Pen(Dim, 1.5));

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>Without a set size the LED is 10×10.</summary>
    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 10 : Math.Min(10, available.Width),
        double.IsInfinity(available.Height) ? 10 : Math.Min(10, available.Height));

    protected override void OnRender(DrawingContext dc) {
        double r = Math.Min(ActualWidth, ActualHeight) / 2;
        if (r <= 1) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        switch (IsOn) {
            case true:
                // Halvány fényudvar a pont körül.
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x55, OnColor.R, OnColor.G, OnColor.B)), null, c, r, r);
                dc.DrawEllipse(new SolidColorBrush(OnColor), null, c, r * .75, r * .75);
                break;
            case false:
                dc.DrawEllipse(Dim, null, c, r * .75, r * .75);
                break;
            default:
                dc.DrawEllipse(null, Ring, c, r * .75 - .75, r * .75 - .75);
                break;
        }
    }
}
