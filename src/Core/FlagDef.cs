namespace BelbeVio.Core;

/// <summary>Egy állapotflag meghatározása bináris streamből: adatslot + bit + címkék.</summary>
public sealed record FlagDef(StreamId Stream, int Index, int Bit, string Label, string On, string Off);

/// <summary>
/// Groups flag definitions under one title, and the array keeps their given order.
/// </summary>
public sealed record FlagGroup(string Title, params FlagDef[] Flags);
