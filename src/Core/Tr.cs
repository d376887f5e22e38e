using System.Windows.Markup;

namespace BelbeVio.Core;

/// <summary>
/// XAML fordítási kiterjesztés: a magyar szöveg kulcsként szolgál, a futtatási fordító adja a
/// végeredményt (lásd L). Példa: Content="{core:Tr Mentés}".
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class Tr : MarkupExtension {
    public Tr(string text) => Text = text;

    /// <summary>
    /// Lets XAML writers map Text back to the constructor argument.
    /// </summary>
    [ConstructorArgument("text")]
    public string Text { get; set; }

    /// <summary>
    /// Runs once when the XAML loads, and the target keeps that string.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Text);
}
