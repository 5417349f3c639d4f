/*
 * Puts the tokenizers behind one object that holds a SQL string and an optional driver.
 * UglifyQuery squeezes the text with StringTokenizer; SplitStringIntoQueries, FirstQueryPosition
 * and LastQueryPosition use QueryTokenizer; GetAllWords uses VariableTokenizer.
 * SplitStringIntoQueries cuts the original text at each terminator position and passes each piece
 * to TrimDelimiterIfNeeded. That method rewrites a piece that starts with a DELIMITER command into
 * a plain statement ending in ';', and it uses ReplaceExceptQuote and Range to leave delimiter
 * text inside quotes alone. Each scanning call creates its own tokenizer; only IsInQuote carries
 * over from the last GetAllWords call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaVel;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Tokenizers
{
    public class Range
    {
        public int Location {  get; set; }

        public int Length { get; set; }

        public Range (int location, int length)
        {
            this.Location = location;
            this.Length = length;
        }

        /// <summary>
        /// Both ends count, so spans that only touch still intersect: Location 5 and Length 3
        /// against a match at Index 8 gives 8 &gt;= 8 and 10 &gt;= 5, which is true.
        /// </summary>
        public bool Intersect(Match match)
        {
            return Location + Length >= match.Index && match.Index + match.Length >= Location;
        }
    } 

    public class Tokenizer
    {
        private readonly string OriginalSQL;
        private readonly SQLDriver? Driver;

        /// <summary>
        /// Copied from the VariableTokenizer on each GetAllWords call; it is false until the first
        /// call.
        /// </summary>
        public bool IsInQuote { get; private set; } = false;

        public Tokenizer(string originalSql, SQLDriver? driver = null)
        {
            OriginalSQL = originalSql;
            Driver = driver;
        }

        /// <summary>
        /// Returns "" for null or whitespace input and the squeezed text otherwise. It returns the
        /// original text when the scan yields no token, or when it throws, after logging and
        /// showing an alert.
        /// </summary>
        public string UglifyQuery()
        {
            if (String.IsNullOrWhiteSpace(OriginalSQL))
            {
                return "";
            }

            try
            {
                var scanner = new StringTokenizer(OriginalSQL);
                var token = scanner.GetNextToken();
                if (token != null)
                {
                    return token.Value;
                }
            } 
            catch(Exception e)
            {
                AppDelegate.Logger($"Init StringTokenizer error: {e.Message}");
                Alert.Show(e.Message, "Error");
            }
            return OriginalSQL;
        }

        /// <summary>
        /// With no tokens, the whole text is one query. With tokens, the text after the last one is
        /// added only if at least two characters remain and it is not blank after trimming.
        /// </summary>
        public (List<string> queriesResult, bool hasDelimiter) SplitStringIntoQueries()
        {
            var scanner = new QueryTokenizer(OriginalSQL, Driver);
            var tuple = scanner.GetTokens();
            var tokens = tuple.Item1;
            var hasDelimiter = tuple.Item2;
            var length = OriginalSQL.Length;
            var queriesResult = new List<string>();
            if (tokens.Count == 0)
            {
                var lastQuery = OriginalSQL;
                lastQuery = TrimDelimiterIfNeeded(lastQuery);
                queriesResult.Add(lastQuery);
            }
            else
            {
                var lastPos = 0;
                // Each token's Position is used as the index of its terminator, which ends the
                // piece: for "SELECT 1; SELECT 2", a token at 8 gives "SELECT 1;", and the next
                // piece starts at 9.
                foreach (Token token in tokens)
                {
                    // INCR for ";" character
                    var query = OriginalSQL.Substring(lastPos, token.Position - lastPos + 1);
                    query = TrimDelimiterIfNeeded(query);
                    queriesResult.Add(query);
                    lastPos = token.Position + 1;
                }
                if (lastPos < length - 1)
                {
                    var lastQuery = OriginalSQL.Substring(lastPos, length - lastPos);
                    lastQuery = TrimDelimiterIfNeeded(lastQuery);
                    if (!String.IsNullOrWhiteSpace(lastQuery))
                    {
                        queriesResult.Add(lastQuery);
                    }
                }
            }
            return (queriesResult, hasDelimiter);
        }

        public List<string> GetAllWords(int checkPosition)
        {
            var scanner = new VariableTokenizer(OriginalSQL);
            var tokens = scanner.GetTokens(checkPosition);
            IsInQuote = scanner.IsInQuote;
            var result = new List<string>();
            foreach(Token token in tokens)
            {
                result.Add(
                    token.Value
                );
            }
            return result;
        }

        /// <summary>
        /// Position of the first token from QueryTokenizer, or -1 when there is none.
        /// </summary>
        public int FirstQueryPosition()
        {
            var scanner = new QueryTokenizer(OriginalSQL, Driver);
            var token = scanner.GetFirstToken();
            if (token == null)
            {
                return -1;
            }
            return token.Position;
        }

        /// <summary>
        /// Position of the last token from QueryTokenizer, or -1 when there is none.
        /// </summary>
        public int LastQueryPosition()
        {
            var scanner = new QueryTokenizer(OriginalSQL, Driver);
            var token = scanner.GetLastToken();
            if (token == null)
            {
                return -1;
            }
            return token.Position;
        }


        /// <summary>
        /// Applies when the text, after leading whitespace and comments, starts with DELIMITER
        /// followed by a space, tab or newline, with more than ten characters left. It then reads
        /// the custom delimiter and finds its last occurrence. It returns the body between them
        /// ending in ';', with other unquoted occurrences replaced by ';'. Example: "DELIMITER
        /// $$\nSELECT 1$$" gives "SELECT 1;"; text in any other form is returned unchanged.
        /// </summary>
        private string TrimDelimiterIfNeeded(string text)
        {
            var end = text.Length;
            var start = SkipComment(text);
            if (start + 10 < end)
            {
                var subText = text.Substring(start, 10).ToUpper();
                if (subText.Equals("DELIMITER ") || subText.Equals("DELIMITER\t") || subText.Equals("DELIMITER\n"))
                {
                    start += 10;
                    for (; start < end; ++start)
                    {
                        if (!Char.IsWhiteSpace(text[start])) break;
                    }
                    var lastIndex = start;
                    var nextWhiteSpace = start;
                    while (start < end)
                    {
                        if (!Char.IsWhiteSpace(text[start]))
                        {
                            start++;
                            continue;
                        }
                        nextWhiteSpace = start;
                        break;
                    }
                    subText = text.Substring(lastIndex, nextWhiteSpace - lastIndex).ToUpper();
                    for (; start < end; ++start) 
                    {
                        if(!Char.IsWhiteSpace(text[start])) break;
                    };
                    var length = subText.Length;
                    // Searches backward from the end, so the last occurrence after the body start
                    // ends the body; if there is none, the text is returned unchanged.
                    for (var i = end - length; i > start; --i)
                    {
                        if (text.Substring(i, length).ToUpper().Equals(subText))
                        {
                            var text2 = text.Substring(start, i - start) + ";";
                            return ReplaceExceptQuote(text2, subText);
                        }
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Returns the index of the first character that is neither whitespace nor inside a leading
        /// comment, repeating while comments follow. A line comment needs "-- " or '#' and a
        /// following newline; an unclosed comment stops the skip at its start.
        /// </summary>
        private int SkipComment(string text)
        {
            var length = text.Length;
            var start = 0;
            bool skip = false;

            while (!skip && start < length)
            {
                skip = true;
                for (; start < length; ++start)
                {
                    if (!Char.IsWhiteSpace(text[start])) break;
                }
                var temp = text.Substring(start, length - start);
                if (temp.StartsWith("-- ") || temp.StartsWith("#"))
                {
                    int idx = temp.IndexOf('\n');
                    if (idx >= 0)
                    {
                        start += idx + 1;
                        skip = false;
                    }
                }
                if (temp.StartsWith("/*", StringComparison.Ordinal))
                {
                    int idx = temp.IndexOf("*/", 2, StringComparison.Ordinal);
                    if (idx >= 0)
                    {
                        start += idx + 2;
                        skip = false;
                    }
                }
            }
            return start;
        }

        // Exclude `delimiter` within quote (` " ')
        private string ReplaceExceptQuote(string text, string word)
        {
            var result = text;
            int textLength = text.Length;

            // Quoted spans are found without escape handling; each pair of backticks, single
            // quotes or double quotes is one match.
            const string expression = "`([^`]*)`|'([^']*)'|\"([^\"]*)\"";
            var matches = Regex.Matches(text, expression);

            var currentPosition = new Range(0, word.Length);
            var rangesToReplace = new List<Range>();

            // Collects every occurrence of word from left to right and skips any that intersects
            // or touches a quoted span.
            while (currentPosition.Location >= 0 && currentPosition.Location < textLength)
            {
                currentPosition.Location = text.IndexOf(word, currentPosition.Location);
                if (currentPosition.Location >= 0)
                {
                    if (!CheckRangeContains(currentPosition, matches))
                    {
                        rangesToReplace.Add(new Range(currentPosition.Location, currentPosition.Length));
                    }
                    currentPosition.Location += currentPosition.Length;
                }
            }
            if (rangesToReplace.Count > 0)
            {
                // Replacing from the last range backward keeps the indexes of earlier ranges
                // valid, since a replacement can change the text length.
                for (int i = rangesToReplace.Count - 1; i >= 0; --i)
                {
                    Range range = rangesToReplace[i];
                    result = result.Remove(range.Location, range.Length).Insert(range.Location, ";");
                }
            }
            return result;
        } 

        /// <summary>
        /// True when the range intersects any quoted match.
        /// </summary>
        private bool CheckRangeContains(Range range, MatchCollection matches)
        {
            foreach (Match match in matches)
            {
                if (range.Intersect(match))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
