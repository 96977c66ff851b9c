using System.Text.RegularExpressions;
using Dapper;
using Cylevio.Server.Core;

namespace Cylevio.Server.Data;

/// <summary>Full-text search over the search_index table that each scan rebuilds.</summary>
public sealed class SearchRepository
{
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);
    private readonly Database _db;

    public SearchRepository(Database db) => _db = db;

    /// <summary>
    /// Every word of the folded query must match as a word prefix ("ramon beat" finds "Ramón
    /// Beats"); best rank first, at most limit hits of each type. Punctuation only separates
    /// words, so nothing in the query is read as FTS5 syntax.
    /// </summary>
    public List<SearchHit> Search(string q, int limit)
    {
        var words = NonWord.Split(Text.Fold(q)).Where(w => w.Length > 0).ToList();
        if (words.Count == 0) return new();
        var match = string.Join(" ", words.Select(w => "\"" + w + "\"*"));
        using var con = _db.Open();
        return con.Query<SearchHit>(@"SELECT entity_type Type, entity_id Id FROM (
    SELECT entity_type, entity_id, rank,
           ROW_NUMBER() OVER (PARTITION BY entity_type ORDER BY rank) rn
    FROM search_index WHERE search_index MATCH @match)
WHERE rn <= @limit
ORDER BY rank;", new { match, limit }).ToList();
    }
}

public sealed class SearchHit
{
    public string Type { get; set; } = "";
    public long Id { get; set; }
}
