namespace BelbeVio.Core;

/// <summary>Az angol szövegek táblája: a magyar szöveg (vagy F-formátum) a kulcs.</summary>
internal static class EnglishTexts
{
    public static readonly Dictionary<string, string> Table = new()
    {
    };
}
