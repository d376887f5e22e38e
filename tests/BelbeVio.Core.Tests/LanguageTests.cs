/*
 * Checks that the language switch L translates fixed texts, interpolated format strings and number
 * formatting. It also scans the sources under src to make sure every literal given to L.T or L.F
 * has an English entry. The first test flips the global L.English and restores it, because other
 * tests read the same flag. For L.F it rebuilds the key the way FormattableString.Format exposes
 * it, with numbered holes. The English text must then carry the same holes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BelbeVio.Core.Tests;

public class LanguageTests
{
    [Theory]
    [InlineData(true, "Dashboard", "Glow plug relay fault", "Time;Elapsed (s)", "Interface test: COM3, 8192.5 baud", "90.5")]
    [InlineData(false, "Műszerfal", "Izzítórelé hiba", "Idő;Eltelt (s)", "Interfész-teszt: COM3, 8192,5 baud", "90,5")]
    public void TextsAndNumbersFollowTheLanguage(bool english, string menu, string dtc, string csv, string status, string number)
    {
        // L.English is process-wide, so the old value is restored in finally even when an
        // assertion fails.
        var was = L.English;
        try
        {
            L.English = english;
            string port = "COM3";
            double baud = 8192.5;
            Assert.Equal(menu, L.T("Műszerfal"));
            Assert.Equal(dtc, L.T("Izzítórelé hiba"));
            Assert.Equal(csv, L.T("Idő;Eltelt (s)"));
            // L.F looks up "Interfész-teszt: {0}, {1} baud" and formats the arguments with the
            // current culture, so 8192.5 becomes "8192,5" in Hungarian.
            Assert.Equal(status, L.F($"Interfész-teszt: {port}, {baud} baud"));
            Assert.Equal(number, 90.5.ToString(L.Culture));
            Assert.Equal(90.5, double.Parse(number, L.Culture));
        }
        finally { L.English = was; }
    }

    [Fact]
    public void EveryLiteralPassedToLHasEnglish()
    {
        // Walks up from the test binary folder until a folder holds both src and tests; above the
        // filesystem root, Parent is null and the loop throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "src")) || !Directory.Exists(Path.Combine(root.FullName, "tests")))
            root = root.Parent!;
        var missing = new List<string>();
        var holes = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, "src"), "*.cs", SearchOption.AllDirectories))
        {
            var s = File.ReadAllText(file);
            // Matches L.T("…") including escaped quotes, and unescapes the text before lookup
            // because the table holds runtime strings.
            foreach (Match m in Regex.Matches(s, @"L\.T\(""((?:[^""\\]|\\.)*)""\)"))
                if (!EnglishTexts.Table.ContainsKey(Regex.Unescape(m.Groups[1].Value))) missing.Add(Regex.Unescape(m.Groups[1].Value));
            foreach (Match m in Regex.Matches(s, @"L\.F\(\$"""))
            {
                // Starts just after the opening quote of the interpolated string.
                var key = FormatKey(s, m.Index + m.Length);
                if (!EnglishTexts.Table.TryGetValue(key, out var en)) missing.Add(key);
                else if (!Holes(key).SetEquals(Holes(en))) holes.Add(key);
            }
        }
        Assert.True(missing.Count == 0, "No English for: " + string.Join(" | ", missing));
        Assert.True(holes.Count == 0, "Holes differ in: " + string.Join(" | ", holes));
    }

    /// <summary>
    /// Finds holes such as {0} or {1:F2}; the lookbehind skips the second brace of an escaped {{ so
    /// literal braces are not counted.
    /// </summary>
    private static HashSet<string> Holes(string format) => Regex.Matches(format, @"(?<!\{)\{\d+[^{}]*\}").Select(m => m.Value).ToHashSet();

    /// <summary>Az interpolált sztring formátuma, ahogy FormattableString.Format adja: {0}, {1}…, a formátum megmarad.</summary>
    private static string FormatKey(string s, int i)
    {
        var key = new StringBuilder();
        // n numbers the holes in order of appearance, which is how FormattableString numbers its
        // arguments.
        for (int n = 0; s[i] != '"'; i++)
        {
            // Backslash escapes and doubled braces are copied as two characters, so the final
            // Unescape and format parsing see them intact.
            if (s[i] == '\\' || s[i] == '{' && s[i + 1] == '{' || s[i] == '}' && s[i + 1] == '}') key.Append(s, i++, 2);
            else if (s[i] != '{') key.Append(s[i]);
            else
            {
                int depth = 0, spec = -1;
                // Scans to the hole's closing brace, skipping nested string literals and tracking
                // bracket depth, so that only a top-level ':' or ',' starts the format or
                // alignment part.
                for (i++; depth > 0 || s[i] != '}'; i++)
                    if (s[i] == '"') { for (i++; s[i] != '"'; i++) if (s[i] == '\\') i++; }
                    else if ("([{".Contains(s[i])) depth++;
                    else if (")]}".Contains(s[i])) depth--;
                    else if (depth == 0 && spec < 0 && (s[i] == ':' || s[i] == ',')) spec = i;
                // For {baud:F1} this appends {1:F1} when baud is the second hole; with no spec
                // only the number is kept.
                key.Append('{').Append(n++).Append(spec < 0 ? "" : s[spec..i]).Append('}');
            }
        }
        return Regex.Unescape(key.ToString());
    }
}
