using System.Globalization;

namespace BelbeVio.Core;

/// <summary>
/// Fordítás: a magyar szöveg a kulcs. Angolul T és F az angol táblából adja a szöveget; ami
/// hiányzik belőle, az magyarul marad. A nyelvet indításkor az AppSettings.Language adja.
/// </summary>
public static class L
{
    private static readonly CultureInfo Hungarian = CultureInfo.GetCultureInfo("hu-HU");
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Angol felület; indításkor az AppSettings.Language alapján állítja be a program (a váltáshoz
    /// újraindítás kell). Addig a kulcsok, vagyis a magyar szövegek érvényesek.
    /// </summary>
    public static bool English { get; set; }

    /// <summary>A számok és dátumok kultúrája: magyarul tizedesvessző, angolul tizedespont.</summary>
    public static CultureInfo Culture => English ? EnglishCulture : Hungarian;

    public static string T(string hu) => English && EnglishTexts.Table.TryGetValue(hu, out var en) ? en : hu;

    /// <summary>A formátumot fordítja ({0}, {1}… a lyukak), majd a Culture szerint tölti ki.</summary>
    public static string F(FormattableString text) => string.Format(Culture, T(text.Format), text.GetArguments());

    public static string Choose(string hu, string en) => English ? en : hu;
}
