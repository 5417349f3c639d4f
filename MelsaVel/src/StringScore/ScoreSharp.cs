/*
 * Scores how well an abbreviation matches a word. Each abbreviation character is found, in order,
 * in what remains of the word, and matches at the start or after a space are rewarded.
 */
using System;
using System.Linq;

namespace StringScore
{
    class ScoreSharp
    {
        public static double score(string word, string abbrv, double fuzzines = 0.0)
        {
            if (word == null || abbrv == null)
            {
                return 0;
            }

            double score = 0;
            double abbrvLength = abbrv.Length;
            double fuzzies = 1;
            double finalScore;
            double scoreResult = 0;
            int wordLength = word.Length;
            bool firstAbbrvMatches = false;

            if (word == abbrv)
            {
                return 1;
            }
            for (int i = 0; i < abbrvLength; i++)
            {
                var charScore = 0.0;
                var pos = 0;
                var item = abbrv[i].ToString();

                // IndexOf is case-sensitive, so the uppercase and lowercase forms are searched
                // separately.
                int abbrvPos = word.IndexOf(item.ToUpper());
                int wordPos = word.IndexOf(item.ToLower());
                int PositionInWord = Math.Min(wordPos, abbrvPos);

                // The minimum is -1 whenever only one case is found, so the fallback takes the hit
                // that exists.
                pos = PositionInWord > -1 ? PositionInWord :
                    Math.Max(wordPos, abbrvPos);
                
                // A missing character returns 0 unless fuzzines is positive. Then the character is
                // skipped and the divisor grows by 1 - fuzzines, for example by 0.5 at fuzzines
                // 0.5.
                if (pos == -1)
                {
                    if (fuzzines > 0)
                    {
                        fuzzies += 1 - fuzzines;
                        continue;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    charScore = 0.1;
                }

                // A found character earns 0.1. An exact case match adds 0.1, the start of the
                // remaining word adds 0.6, and a preceding space adds 0.8.
                if (word[pos].ToString() == item)
                {
                    charScore += 0.1;
                }

                if (pos == 0)
                {
                    charScore += 0.6;
                    if (i == 0)
                    {
                        firstAbbrvMatches = true;
                    }
                }
                else
                {
                    if (word.ElementAtOrDefault(pos - 1).ToString() == " ")
                    {
                        charScore += 0.8;
                    }
                }

                // Dropping the matched prefix forces each later character to be found after this
                // one.
                word = word.Substring(pos + 1);
                score += charScore;
            }

            scoreResult = abbrvLength > 0 ? score / abbrvLength : 0;

            // Averages the per-character score with that score scaled by abbreviation length over
            // the original word length. For "ab" in "abc", each character scores 0.8, so (0.8·2/3
            // + 0.8)/2 ≈ 0.667, and the first-character bonus then raises it to ≈ 0.817.
            finalScore = ((scoreResult * (abbrvLength / wordLength)) + scoreResult) / 2;

            finalScore = finalScore / fuzzies;

            if (firstAbbrvMatches && finalScore <= 0.85)
            {
                finalScore += 0.15;
            }

            return finalScore;
        }
    }
}
