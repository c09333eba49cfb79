/*
 * Scores how well a query fits a name: an exact name beats a prefix, a prefix beats the start of a
 * later word, that beats a plain substring, and letters found in order score least. Zero means no
 * match. Case is ignored throughout.
 */
namespace Jalvotia.Search;

public static class Fuzzy
{
    public static int MatchTitle(string title, string query)
    {
        var q = query.Trim();
        if (q.Length == 0 || title.Length == 0) return 0;

        var comparison = StringComparison.CurrentCultureIgnoreCase;
        if (title.Equals(q, comparison)) return 1000;
        // Shorter names rank a little higher among prefix and substring hits.
        int brevity = Math.Max(0, 60 - title.Length);
        if (title.StartsWith(q, comparison)) return 800 + brevity;

        int index = title.IndexOf(q, comparison);
        if (index > 0)
            return (char.IsLetterOrDigit(title[index - 1]) ? 400 : 600) + brevity;

        return q.Length >= 2 && IsSubsequence(title, q) ? 150 + brevity : 0;
    }

    /// <summary>The best score of the query against any of the space-separated keywords.</summary>
    public static int MatchKeywords(string keywords, string query) =>
        keywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => MatchTitle(word, query))
            .DefaultIfEmpty(0)
            .Max();

    static bool IsSubsequence(string title, string query)
    {
        int i = 0;
        foreach (char ch in title)
        {
            if (char.ToLowerInvariant(ch) == char.ToLowerInvariant(query[i]) && ++i == query.Length)
                return true;
        }
        return false;
    }
}
