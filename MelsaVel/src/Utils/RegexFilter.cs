/*
 * Filters and ranks items against a search key and computes highlight ranges for a matched string.
 * A key is lowercased and split on ',' and '|'. KeyParts sorts each non-empty word into an exact,
 * prefix, suffix, contained or fuzzy bucket, depending on the search strategy and on '^', '$' or
 * '"' markers in the word. Filter, Score and Highlights each build a KeyParts from the key; Filter
 * reuses one instance across all items, so its cached fuzzy letters are computed once. Hits in the
 * first four buckets score 1, fuzzy hits take a score from an external scorer, and only positive
 * scores count as matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Utils;

public static class RegexFilter
{
    /// <summary>
    /// Any input other than "contains" (trimmed, compared case-insensitively) maps to "fuzzy",
    /// including null, empty or unknown strategies, so callers only ever see these two values.
    /// </summary>
    public static string NormalizeSearchStrategy(string? searchStrategy)
    {
        return string.Equals(searchStrategy?.Trim(), "contains", StringComparison.OrdinalIgnoreCase)
            ? "contains"
            : "fuzzy";
    }

    public static bool IsContainsSearchStrategy(string? searchStrategy)
    {
        return NormalizeSearchStrategy(searchStrategy) == "contains";
    }

    /// <summary>
    /// Pairs an item with its positive match score so Filter can sort by score and then project
    /// back to the items.
    /// </summary>
    class FilterItemSource<T>
    {
        public T Item { get; private set; }
        public double Score { get; private set; }

        public FilterItemSource(T item, double score)
        {
            Item = item;
            Score = score;
        }
    }

    sealed class KeyParts
    {
        private readonly List<string> exact = [];
        private readonly List<string> prefixes = [];
        private readonly List<string> suffixes = [];
        private readonly List<string> contained = [];
        private readonly List<string> fuzzy = [];
        /// <summary>
        /// Letter/digit-only forms of the fuzzy words, indexed like fuzzy. The array is allocated
        /// on the first fuzzy scoring and filled lazily by index; it lives as long as the instance,
        /// so repeated Score calls reuse it.
        /// </summary>
        private string[]? fuzzyLetters;

        public KeyParts(string key, string? searchStategy)
        {
            // In contains mode no '^'/'$' bucket is used, and every word, markers included, goes
            // to contained.
            var fuzzySearch = NormalizeSearchStrategy(searchStategy) == "fuzzy";
            var array = key.ToLower().Split([',', '|']);

            foreach (var _word in array)
            {
                // Empty pieces come from adjacent or trailing separators, e.g. "a,,b|" yields "a",
                // "", "b", "". Skipping them also keeps word[0] from throwing.
                if (_word.Length == 0)
                {
                    continue;
                }

                var word = _word;
                var first = word[0];
                var last = word[word.Length - 1];

                if (fuzzySearch && first == '^' && last == '$')
                {
                    exact.Add(StringUtils.GetPattern(word));
                }

                if (fuzzySearch && first == '^' && last != '$')
                {
                    prefixes.Add(StringUtils.GetPattern(word));
                }

                if (fuzzySearch && first != '^' && last == '$')
                {
                    suffixes.Add(StringUtils.GetPattern(word));
                }

                // In fuzzy mode only quoted words of length two or more land here. A lone '"' has
                // matching first and last characters but fails the length test, and it is also
                // excluded from fuzzy below, so it is dropped.
                if (!fuzzySearch || (word.Length > 1 && first == '"' && last == '"'))
                {
                    //remove " in "..."
                    contained.Add(DatabaseUtils.RemoveQuoteIfNeeded(word));
                }

                if (fuzzySearch && first != '^' && last != '$')
                {
                    if (!(first == '"' && last == '"'))
                    {
                        fuzzy.Add(word);
                    }
                }
            }
        }

        /// <summary>
        /// Buckets are tried in a fixed order (exact, prefix, suffix, contained, then fuzzy) and
        /// the first hit wins. The first four return 1, so a literal match never gets a lower fuzzy
        /// score. normalName must already be lowercased, as the callers do.
        /// </summary>
        public double Score(string normalName)
        {
            foreach (var word in exact)
            {
                if (normalName == word)
                {
                    return 1;
                }
            }

            foreach (var word in prefixes)
            {
                if (normalName.StartsWith(word))
                {
                    return 1;
                }
            }

            foreach (var word in suffixes)
            {
                if (normalName.EndsWith(word))
                {
                    return 1;
                }
            }
            foreach (var word in contained)
            {
                if (normalName.Contains(word))
                {
                    return 1;
                }
            }

            string? letters = null;

            for (int i = 0; i < fuzzy.Count; i++)
            {
                var word = fuzzy[i];

                if (normalName == word)
                {
                    return 1;
                }

                // An empty name cannot fuzzy-match. The equality check above has already handled
                // an equal word, and fuzzy words are never empty.
                if (normalName.Length == 0)
                {
                    return 0;
                }

                // Punctuation and spaces are stripped from both sides before scoring, e.g.
                // "user_id" is compared as "userid". letters is built once per call and
                // wordLetters once per instance.
                letters ??= new string(normalName.Where(char.IsLetterOrDigit).ToArray());
                fuzzyLetters ??= new string[fuzzy.Count];
                var wordLetters = fuzzyLetters[i] ??= new string(word.Where(char.IsLetterOrDigit).ToArray());
                var score = StringScore.ScoreSharp.score(letters, wordLetters);

                // Fuzzy words are tried in key order, and the first positive score is returned,
                // not the best one.
                if (score > 0)
                {
                    return score;
                }
            }

            return 0;
        }

        /// <summary>
        /// Matching runs on the lowercased copy, while ranges are reported as Start/Length
        /// positions within value, in the same bucket order as Score. Fuzzy words here are gated by
        /// StringUtils.Score rather than by the scorer Score uses.
        /// </summary>
        public IReadOnlyList<QuerySearchRange> Highlights(string value)
        {
            var normalName = value.ToLower();

            foreach (var word in exact)
            {
                if (normalName == word)
                {
                    return Range(0, value.Length);
                }
            }

            foreach (var word in prefixes)
            {
                if (normalName.StartsWith(word))
                {
                    return Range(0, Math.Min(word.Length, value.Length));
                }
            }

            foreach (var word in suffixes)
            {
                if (normalName.EndsWith(word))
                {
                    // A suffix range starts at the tail: a 6-character value and a 3-character
                    // word give Start 3, Length 3. The Max/Min guards keep the range inside value.
                    return Range(Math.Max(0, value.Length - word.Length), Math.Min(word.Length, value.Length));
                }
            }

            foreach (var word in contained)
            {
                if (normalName.Contains(word))
                {
                    return Occurrences(normalName, word);
                }
            }

            foreach (var word in fuzzy)
            {
                if (StringUtils.Score(normalName, word) > 0)
                {
                    return FuzzyMatches(normalName, word);
                }
            }

            return Array.Empty<QuerySearchRange>();
        }

        /// <summary>
        /// Returns no range when length is zero or negative, so callers can pass clamped lengths
        /// directly.
        /// </summary>
        private static IReadOnlyList<QuerySearchRange> Range(int start, int length)
        {
            return length <= 0
                ? Array.Empty<QuerySearchRange>()
                : [new QuerySearchRange(start, length)];
        }

        private static IReadOnlyList<QuerySearchRange> Occurrences(string value, string pattern)
        {
            var ranges = new List<QuerySearchRange>();
            // With an empty pattern the next search would start at index + 0, so IndexOf would
            // return the same index forever.
            if (pattern.Length == 0)
            {
                return ranges;
            }

            // Matches are found ordinally and without overlap: value "aaaa" with pattern "aa"
            // gives (0,2) and (2,2).
            for (var index = value.IndexOf(pattern, StringComparison.Ordinal);
                 index >= 0;
                 index = value.IndexOf(pattern, index + pattern.Length, StringComparison.Ordinal))
            {
                ranges.Add(new QuerySearchRange(index, pattern.Length));
            }

            return ranges;
        }

        /// <summary>
        /// Prefers a contiguous occurrence of the whole word. Otherwise it matches the word's
        /// letters and digits greedily from left to right, merging adjacent hits: for "user_name"
        /// and "usna", u and s give (0,2), and n at 5 with a at 6 give (5,2). If any letter cannot
        /// be found after the previous hit, nothing is highlighted.
        /// </summary>
        private static IReadOnlyList<QuerySearchRange> FuzzyMatches(string value, string word)
        {
            var direct = value.IndexOf(word, StringComparison.Ordinal);
            if (direct >= 0)
            {
                return Range(direct, word.Length);
            }

            var ranges = new List<QuerySearchRange>();
            var index = 0;
            foreach (var character in word)
            {
                if (!char.IsLetterOrDigit(character))
                {
                    continue;
                }

                while (index < value.Length && value[index] != character)
                {
                    index++;
                }

                if (index == value.Length)
                {
                    return Array.Empty<QuerySearchRange>();
                }

                var last = ranges.Count - 1;
                if (last >= 0 && ranges[last].Start + ranges[last].Length == index)
                {
                    ranges[last] = new QuerySearchRange(ranges[last].Start, ranges[last].Length + 1);
                }
                else
                {
                    ranges.Add(new QuerySearchRange(index, 1));
                }

                index++;
            }

            return ranges;
        }
    }

    /// <summary>
    /// Returns the original list instance when the key is null or empty. Otherwise it returns a new
    /// list of the items with a positive score, highest first. List.Sort is not stable, so items
    /// with equal scores may change their relative order.
    /// </summary>
    public static List<T> Filter<T>(string key, List<T> items, string? searchStategy, Func<T, string> valueForCompare)
    {
        if (string.IsNullOrEmpty(key))
        {
            return items;
        }

        var keyParts = new KeyParts(key, searchStategy);

        List<FilterItemSource<T>> results = [];

        foreach (var item in items)
        {
            var score = keyParts.Score(valueForCompare(item).ToLower());
            if (score > 0)
            {
                results.Add(new FilterItemSource<T>(item, score));
            }
        }

        results.Sort((lhs, rhs) => { return rhs.Score.CompareTo(lhs.Score); });
        return (from o in results select o.Item).ToList();
    }

    /// <summary>
    /// An empty key matches everything with score 1, and a null value is scored as an empty string.
    /// </summary>
    public static double Score(string? value, string? key, string? searchStategy)
    {
        if (string.IsNullOrEmpty(key))
        {
            return 1;
        }

        return new KeyParts(key, searchStategy).Score((value ?? "").ToLower());
    }

    public static IReadOnlyList<QuerySearchRange> Highlights(string? value, string? key, string? searchStategy)
    {
        // A null or empty value or key yields no ranges rather than highlighting the whole value.
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(key))
        {
            return Array.Empty<QuerySearchRange>();
        }

        return new KeyParts(key, searchStategy).Highlights(value);
    }
}
