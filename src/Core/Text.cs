using System.Globalization;
using System.Text;

namespace Cylevio.Server.Core;

/// <summary>Text helpers for titles and names.</summary>
public static class Text
{
    /// <summary>
    /// The trailing spaces keep words like "theory" or "anthem" intact; only whole leading words
    /// are stripped.
    /// </summary>
    private static readonly string[] LeadingArticles = { "the ", "a ", "an " };

    /// <summary>Folded form for matching that ignores diacritics ("ramon" → "Ramón"): decomposes (FormD),
    /// drops non-spacing marks, recomposes, trims and lowercases invariantly. Blank input gives an empty string.</summary>
    public static string Fold(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        // FormC recomposes what marks remained after stripping, and trimming after it removes
        // spaces the decomposition exposed.
        var basic = sb.ToString().Normalize(NormalizationForm.FormC).Trim();
        return basic.ToLowerInvariant();
    }

    /// <summary>Sort key: folded, leading article removed ("The Beatles" → "beatles"). Use it to
    /// order lists so artists appear alphabetically under their real initial, not under "T".</summary>
    public static string SortKey(string? name)
    {
        var s = Fold(name);
        foreach (var art in LeadingArticles)
            if (s.StartsWith(art, StringComparison.Ordinal))
                return s[art.Length..];
        return s;
    }

    /// <summary>Non-empty, trimmed value from a string; null if blank.</summary>
    public static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
