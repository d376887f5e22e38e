namespace BelbeVio.Core;

/// <summary>Soros kommunikáció bejegyzés (TX hexa / RX hexa / infó).</summary>
public sealed record CommEntry(DateTime Time, CommKind Kind, string Text);
