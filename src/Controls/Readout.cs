using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BelbeVio.State;

namespace BelbeVio.Controls;

/// <summary>
/// Élő érték kártyán: felirat (vagy a PID neve), alatta ív-műszer az Accent színben, legalul a
/// referenciasáv szövege. A tesztoldalak jobb oszlopa ebből épül.
/// </summary>
public sealed class Readout : Border {
    private readonly TextBlock _name = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ArcGauge _gauge = new() { Height = 150, Margin = new Thickness(0, 8, 0, 4) };
    private readonly TextBlock _reference = new() { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private string? _pid, _label;

    public Readout() {
        Style = (Style)FindResource("Card");
        _name.Foreground = (Brush)FindResource("B.Text2");
        _reference.Foreground = (Brush)FindResource("B.Text3");
        Child = new StackPanel { Children = { _name, _gauge, _reference } };
    }

    /// <summary>The PID id, a key of AppState.I.Values.</summary>
    public string? Pid {
        get => _pid;
        set {
            _pid = value;
            PidValue? v = value is null ? null : AppState.I.Values[value];
            _gauge.Source = v;
            if (v is null) BindingOperations.ClearBinding(_reference, TextBlock.TextProperty);
            else _reference.SetBinding(TextBlock.TextProperty, new Binding(nameof(PidValue.ReferenceText)) { Source = v });
            ShowName();
        }
    }

    public Color Accent { get => _gauge.Accent; set => _gauge.Accent = value; }

    /// <summary>Shown instead of the PID's name when set.</summary>
    public string? Label { get => _label; set { _label = value; ShowName(); } }

    private void ShowName() => _name.Text = _label ?? (_pid is null ? "" : AppState.I.Values[_pid].Name);
}
