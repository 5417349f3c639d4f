using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Tokenizers
{
    /// <summary>
    /// Lists the words of a statement for autocompletion: bare words, and the names inside `...`,
    /// "..." and [...] without their quotes. String literals and comments give no words. It also
    /// tells whether a position (the caret) stands inside a quote.
    /// </summary>
    public class VariableTokenizer
    {
        private readonly string source;

        public VariableTokenizer(string source)
        {
            this.source = source ?? throw new ArgumentNullException("source");
        }

        /// <summary>
        /// Set by GetTokens: whether the checked position lies inside a string or a quoted name.
        /// </summary>
        public bool IsInQuote { get; private set; }

        public Queue<Token> GetTokens(int checkPosition)
        {
            var tokens = new Queue<Token>();
            IsInQuote = false;
            var length = source.Length;
            var i = 0;
            while (i < length)
            {
                var c = source[i];
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    var close = c == '[' ? ']' : c;
                    var start = i;
                    var end = source.IndexOf(close, i + 1);
                    var stop = end < 0 ? length : end;
                    // A caret after the opening quote and up to the closing one is inside it; an
                    // unclosed quote runs to the end of the text.
                    if (checkPosition > start && checkPosition <= stop)
                    {
                        IsInQuote = true;
                    }
                    if (c != '\'' && stop > start + 1)
                    {
                        tokens.Enqueue(new Token(TokenType.Other, source.Substring(start + 1, stop - start - 1), start + 1));
                    }
                    i = end < 0 ? length : end + 1;
                    continue;
                }
                if ((c == '-' && i + 1 < length && source[i + 1] == '-') || c == '#')
                {
                    var end = source.IndexOf('\n', i);
                    i = end < 0 ? length : end + 1;
                    continue;
                }
                if (c == '/' && i + 1 < length && source[i + 1] == '*')
                {
                    var end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? length : end + 2;
                    continue;
                }
                if (IsWordChar(c))
                {
                    var start = i;
                    while (i < length && IsWordChar(source[i]))
                    {
                        i++;
                    }
                    tokens.Enqueue(new Token(TokenType.Other, source.Substring(start, i - start), start));
                    continue;
                }
                i++;
            }
            return tokens;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$';
        }
    }
}
