/*
 * Finds query parameter placeholders in SQL text, using one of six placeholder syntaxes chosen by
 * an app setting or passed in by the caller. Comments are skipped, and so are quoted literals
 * unless string search is allowed. GetVariables calls ReadToken in a loop until the input runs
 * out. ReadToken reads from the shared reader and returns a token only when it has built a
 * placeholder candidate (Other) or met a ';' outside any block (Symbol). Each candidate has
 * trailing punctuation trimmed and is kept only if the active pattern matches all of it; kept
 * candidates become SQLVariable entries with a start offset and a length. The reader is used up by
 * one scan, so an instance serves a single GetVariables call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Tokenizers
{
    public class QueryParamsTokenizer
    {
        /// <summary>
        /// Input counts as used up once currentChar is '\0', which ReadNextChar sets when the
        /// reader returns -1 or 0; a NUL character inside the text also ends the scan.
        /// </summary>
        private bool End => currentChar == '\0';
        private StringReader reader;
        private StringBuilder buffer;
        private char currentChar;
        /// <summary>
        /// Starts at -1 so that the first read in the constructor brings it to 0; after that it
        /// holds the index of currentChar in the source.
        /// </summary>
        private int currentPostion = -1;
        /// <summary>
        /// Depth of open BEGIN and CASE blocks; while it is above zero, a ';' yields no Symbol
        /// token.
        /// </summary>
        private int skipSymbol = 0;
        /// <summary>
        /// Upper-cased tag of the $tag$ that opened the current dollar-quoted body; only the same
        /// tag closes it.
        /// </summary>
        private string currentDelimiter = "";
        private bool isFunction = false;
        /// <summary>
        /// Upper-cased last word read. It is cleared at ';' and set to "" by any non-word character
        /// read in the default branch, so a '?' right after a word, as in abc?, is not taken as a
        /// placeholder.
        /// </summary>
        private string previousWord = "";
        /// <summary>
        /// Reads the first character so that currentChar is ready. A null source throws, while an
        /// empty string leaves currentChar at '\0', so End is true at once.
        /// </summary>
        public QueryParamsTokenizer(string source, bool allowStringSearch)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            AllowStringSearch = allowStringSearch;
            buffer = new StringBuilder();
            reader = new StringReader(source);
            ReadNextChar();
        }

        /// <summary>
        /// Calls Close when the object is collected, so the reader is released even without an
        /// explicit Close.
        /// </summary>
        ~QueryParamsTokenizer()
        {           
            Close();
        }

        public void Close()
        {
            if(reader != null)
            {
                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// When true, a quote character is stepped over on its own, so placeholders inside string
        /// literals are found; when false, the whole literal is skipped.
        /// </summary>
        private bool AllowStringSearch = false;

        /// <summary>
        /// Patterns for the six placeholder syntaxes. ReadToken compares the active pattern with
        /// these fields by value to choose which syntax to build, and GetVariables uses the same
        /// pattern to check each candidate.
        /// </summary>
        private readonly string RegexType0 = ":[\\w.]+";
        private readonly string RegexType1 = "%[\\w.]+%";
        private readonly string RegexType2 = "\\?";
        private readonly string RegexType3 = "\\$\\{[\\w.]+\\}";
        private readonly string RegexType4 = "\\$[\\w.]+";
        private readonly string RegexType5 = "{{[\\w.]+}}";

        /// <summary>
        /// Maps QueryParamsRegex values 0 to 5 onto the pattern fields; any other value gives null,
        /// and then GetVariables returns an empty list.
        /// </summary>
        private string GetVariableRegex()
        {
            switch (AppDelegate.AppSetting.QueryParamsRegex)
            {
                case 0:
                    return RegexType0;
                case 1:
                    return RegexType1;
                case 2:
                    return RegexType2;
                case 3:
                    return RegexType3;
                case 4:
                    return RegexType4;
                case 5:
                    return RegexType5;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Example: for "WHERE id = :id" with setting 0, the token ":id" has Position 14, so the
        /// start is 11 and the length 3. A second call on the same instance finds the input already
        /// used up and returns an empty list.
        /// </summary>
        public List<SQLVariable> GetVariables()
        {           
            var list = new List<SQLVariable>();
            var regex = GetVariableRegex();
            if (regex != null)
            {
                // ':' is trimmed as trailing punctuation unless the pattern itself contains ':',
                // which of the six patterns only the first does.
                var dropChars = regex.Contains(':')
                       ? new char[]{',', ';', '-', '_', '=', '<', '>', '(', ')', '[', ']' }
                       : new char[]{',', ';', '-', '_', '=', '<', '>', '(', ')', '[', ']', ':' };
                do
                {
                    var token = ReadToken(regex);
                    if (token != null && token.Type == TokenType.Other)
                    {
                        // Token.Position is always the index just past the token, so subtracting
                        // the value length gives the index where the placeholder starts.
                        var startPos = token.Position - token.Value.Length;
                        var endPos = token.Position;
                        var tokenValue = token.Value;
                        // Strips trailing dropChars and whitespace one character at a time and
                        // moves endPos along; for example, ":my_id_" becomes ":my_id" with length
                        // 6, because ReadWord had taken in the trailing '_'.
                        while (!string.IsNullOrEmpty(tokenValue) && (dropChars.Contains(tokenValue.LastOrDefault())
                                                                    || char.IsWhiteSpace(tokenValue.LastOrDefault())))
                        {
                            tokenValue = tokenValue.DropLast(1);
                            endPos = startPos + tokenValue.Length;
                        }
                        if (!string.IsNullOrEmpty(tokenValue))
                        {
                            var matches = Regex.Matches(tokenValue, regex);
                            // The single whole-text match drops candidates built for the other
                            // syntax of a shared branch; for example, "$abc" has no match against
                            // the ${...} pattern.
                            if (matches.Count == 1 && matches[0].Value == tokenValue)
                            {
                                list.Add(new SQLVariable(tokenValue, "", startPos, endPos - startPos));
                            }
                        }

                    }
                } while (!End);
            }
            return list;
        }

        /// <summary>
        /// Runs the same scan with a caller-supplied pattern. ReadToken builds candidates only when
        /// that pattern equals one of the six pattern fields, so any other pattern yields an empty
        /// list.
        /// </summary>
        public List<SQLVariable> GetVariables(string regex)
        {
            var list = new List<SQLVariable>();
            var dropChars = regex.Contains(':')
                       ? new char[] { ',', ';', '-', '_', '=', '<', '>', '(', ')', '[', ']' }
                       : new char[] { ',', ';', '-', '_', '=', '<', '>', '(', ')', '[', ']', ':' };
            do
            {
                var token = ReadToken(regex);
                if (token != null && token.Type == TokenType.Other)
                {
                    var startPos = token.Position - token.Value.Length;
                    var endPos = token.Position;
                    var tokenValue = token.Value;

                    while (!string.IsNullOrEmpty(tokenValue) && (dropChars.Contains(tokenValue.LastOrDefault())
                                                                || char.IsWhiteSpace(tokenValue.LastOrDefault())))
                    {
                        tokenValue = tokenValue.DropLast(1);
                        endPos = startPos + tokenValue.Length;
                    }
                    if (!string.IsNullOrEmpty(tokenValue))
                    {
                        var matches = Regex.Matches(tokenValue, regex);
                        if (matches.Count == 1 && matches[0].Value == tokenValue)
                        {
                            list.Add(new SQLVariable(tokenValue, "", startPos, endPos - startPos));
                        }
                    }

                }
            } while (!End);           
            return list;
        }
        /// <summary>
        /// Reads one construct starting at currentChar. It returns an Other token for a placeholder
        /// of the active syntax, a Symbol token for a ';' outside blocks and dollar-quoted bodies,
        /// or null otherwise. Every branch reads at least one character, so the caller's loop
        /// always reaches the end.
        /// </summary>
        private Token ReadToken(string regex)
        {
            switch (currentChar)
            {
                case '\"':
                case '\'':
                case '`':
                    // Stepping past only the opening quote lets the quoted content be scanned like
                    // normal text, so :name inside a literal is found.
                    if (AllowStringSearch)
                    {
                        ReadNextChar();
                    } else
                    {
                        // SkipString reads through the matching closing quote with no escape
                        // handling, so the literal's content is never scanned for placeholders.
                        SkipString(currentChar);
                    }
                    break;
                // A single '-' is consumed alone; "--" starts a line comment, which is skipped
                // through the newline.
                case '-':
                    ReadNextChar();
                    if (currentChar == '-')
                    {
                        SkipString('\n');
                    }
                    break;
                case '#':
                    SkipString('\n');
                    break;
                // A '/' not followed by '*' is consumed, and the next character is examined by the
                // next call.
                case '/':
                    ReadNextChar();
                    if (currentChar == '*')
                        SkipBlockComment();
                    break;
                // Recognizes "{{name}}" or "{{name.member}}" only for the double-brace pattern;
                // any other shape yields no token, and the characters already read are dropped.
                case '{':
                    ReadNextChar();
                    if (currentChar == '{' && regex == RegexType5)
                    {
                        ReadNextChar();
                        var text = ReadWord();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            if (currentChar == '.')
                            {
                                ReadNextChar();
                                string text1 = ReadWord();
                                if (currentChar == '}')
                                {
                                    ReadNextChar();
                                    if (currentChar == '}')
                                    {
                                        ReadNextChar();
                                        return new Token(TokenType.Other, $"{{{{{text}.{text1}}}}}", currentPostion);
                                    }
                                }
                            } else
                            {
                                if (currentChar == '}')
                                {
                                    ReadNextChar();
                                    if (currentChar == '}')
                                    {
                                        ReadNextChar();
                                        return new Token(TokenType.Other, $"{{{{{text}}}}}", currentPostion);
                                    }
                                }
                            }
                        }
                    }
                    break;
                case '$':
                    ReadNextChar();
                    // This branch serves both the ${...} and the $name patterns; the whole-match
                    // test in GetVariables later discards whichever form does not fit.
                    if (regex == RegexType3 || regex == RegexType4)
                    {
                        var text = ReadWord();
                        var funcDelemeter = text.ToUpper();
                        // A $tag$ opens a dollar-quoted body by storing its tag, and a later one
                        // with the same upper-cased tag closes it; a different tag inside is
                        // ignored. For "$$" the tag is "", so the first "$$" opens and the next
                        // one closes.
                        if (currentChar == '$')
                        {
                            if (isFunction)
                            {
                                if (funcDelemeter == currentDelimiter)
                                {
                                    isFunction = false;
                                    currentDelimiter = "";
                                }
                            }
                            else
                            {
                                isFunction = true;
                                currentDelimiter = funcDelemeter;
                            }
                        } else if (currentChar == '{' && text == "")
                        {
                            // "${" has been read: reads a name or name.member and requires the
                            // closing '}' before returning a token.
                            ReadNextChar();
                            text = ReadWord();
                            if (text != "")
                            {
                                if (currentChar == '.')
                                {
                                    ReadNextChar();
                                    string text1 = ReadWord();
                                    if (currentChar == '}')
                                    {
                                        ReadNextChar();
                                        return new Token(TokenType.Other, $"${{{text}.{text1}}}", currentPostion);
                                    }
                                }
                                else
                                {
                                    if (currentChar == '}')
                                    {
                                        ReadNextChar();
                                        return new Token(TokenType.Other, $"${{{text}}}", currentPostion);
                                    }
                                }
                            }
                        } else if (text != "")
                        {
                            // Check for cases like $obj.property
                            if (currentChar == '.')
                            {
                                ReadNextChar();
                                string text1 = ReadWord();
                                return new Token(TokenType.Other, $"${text}.{text1}", currentPostion);
                            }
                            else
                            {
                                // The token is built before stepping on, so its Position is the
                                // index right after the name; the character after the name is then
                                // skipped without being examined.
                                var tokenResult = new Token(TokenType.Other, $"${text}", currentPostion);
                                ReadNextChar();
                                return tokenResult;
                            }
                        }
                        // Reached when no token was returned: steps past the closing '$' of a tag,
                        // or past the character after a '$' or '${' that formed no placeholder.
                        ReadNextChar();
                    }
                    break;
                case 'B':
                case 'C':
                case 'E':
                case 'b':
                case 'c':
                case 'e':
                    // Words starting with B, C or E are read whole, so BEGIN and CASE raise the
                    // block depth and END can lower it; other such words only update previousWord.
                    var word = ReadWord().ToUpper();
                    previousWord = word;
                    if (word == "BEGIN" || word == "CASE")
                    {
                        skipSymbol++;
                    }
                    // After END, whitespace is skipped and the next character decides. If it
                    // starts a word with I, F, W, R or L, the depth is unchanged; any other
                    // character closes one block and is consumed, such as the ';' of "END;".
                    if (word == "END" && skipSymbol > 0)
                    {
                        while (!End && Char.IsWhiteSpace(currentChar))
                        {
                            ReadNextChar();
                        }
                        var c2 = new List<Char>
                        {
                            'I',
                            'i',
                            'F',
                            'f',
                            'W',
                            'w',
                            'R',
                            'r',
                            'L',
                            'l'
                        };
                        if (!c2.Contains(currentChar))
                        {
                            skipSymbol--;
                            ReadNextChar();
                        }
                    }
                    break;
                case ';':
                    // A ';' right after BEGIN undoes the increment BEGIN made, so "BEGIN;" leaves
                    // the depth unchanged.
                    if (previousWord == "BEGIN")
                    {
                        skipSymbol--;
                    }
                    previousWord = "";
                    // Only a ';' at depth zero and outside a dollar-quoted body becomes a Symbol
                    // token; GetVariables ignores Symbol tokens.
                    if (skipSymbol == 0 && !isFunction)
                    {
                        var tokenResult = new Token(TokenType.Symbol, currentChar.ToString(), currentPostion);
                        ReadNextChar();
                        return tokenResult;
                    }
                    else
                    {
                        ReadNextChar();
                    }
                    break;
                case ':':
                    ReadNextChar();
                    if (regex == RegexType0)
                    {
                        // "::" is consumed as a pair so that neither colon starts a placeholder;
                        // for example, "x::int" gives no variable, and "int" is read by the next
                        // call as a plain word.
                        if (currentChar == ':')
                        {
                            ReadNextChar();
                        }
                        else
                        {
                            var text = ReadWord();
                            if (text != "")
                            {
                                if (currentChar == '.')
                                {
                                    ReadNextChar();
                                    string text1 = ReadWord();                                
                                    return new Token(TokenType.Other, $":{text}.{text1}", currentPostion);
                                }
                                else
                                {
                                    // Returned without consuming the character after the name, so
                                    // a following ';' or ')' is still handled by the next call.
                                    return new Token(TokenType.Other, $":{text}", currentPostion);
                                }
                            }
                            // A ':' followed by no word also skips the next character.
                            ReadNextChar();
                        }
                    }
                    break;
                case '%':
                    ReadNextChar();
                    // Both enclosing '%' signs are required; "%name " without the closing sign
                    // yields no token, and the space is skipped.
                    if(regex == RegexType1)
                    {
                        var text = ReadWord();
                        if (text != "")
                        {
                            if (currentChar == '.')
                            {
                                ReadNextChar();
                                string text1 = ReadWord();
                                if (currentChar == '%')
                                {
                                    ReadNextChar();
                                    return new Token(TokenType.Other, $"%{text}.{text1}%", currentPostion);
                                }
                            }
                            else
                            {
                                if (currentChar == '%')
                                {
                                    ReadNextChar();
                                    return new Token(TokenType.Other, $"%{text}%", currentPostion);
                                }
                            }
                        }
                        ReadNextChar();
                    }
                    break;
                case '?':
                    ReadNextChar();
                    if(regex == RegexType2)
                    {
                        var text = ReadWord();
                        // '?' is a placeholder only when no word follows it and previousWord is
                        // empty. Its Position is taken right after the '?', and then the next
                        // character is skipped.
                        if (previousWord == "" && text == "")
                        {
                            var tokenResult = new Token(TokenType.Other, "?", currentPostion);
                            ReadNextChar();
                            return tokenResult;
                        }
                    }
                    break;
                default:
                    // A word is read whole and remembered in upper case; a non-word character is
                    // consumed alone and clears previousWord.
                    var word2 = ReadWord();
                    previousWord = word2.ToUpper();
                    if(word2 == "")
                    {
                        ReadNextChar();
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Reads from the character after the opener up to the end character and one past it, so
        /// currentChar stops on the character after the closer; at the end of input it stays at
        /// '\0'.
        /// </summary>
        private void SkipString(char end)
        {
            ReadNextChar();
            while (!End && currentChar != end)
            {
                ReadNextChar();
            }
            ReadNextChar();
        }

        private void SkipBlockComment()
        {
            ReadNextChar();
            while (!End)
            {
                if (currentChar != '*')
                {
                    ReadNextChar();
                    continue;
                }

                ReadNextChar();
                if (currentChar == '/')
                {
                    ReadNextChar();
                    break;
                }
            }
        }

        /// <summary>
        /// Collects letters, digits and '_' into the shared buffer and clears the buffer
        /// afterwards; it returns "" without moving when currentChar is not a word character.
        /// </summary>
        private string ReadWord()
        {
            while (Char.IsLetterOrDigit(currentChar) || currentChar == '_')
            {
                buffer.Append(currentChar);
                ReadNextChar();
            }
            string text = buffer.ToString();
            buffer.Clear();
            return text;
        }

        private void ReadNextChar()
        {
            int num = reader.Read();
            // Read returns -1 at the end of input, which becomes '\0'; the position advances on
            // every call, including calls after the end.
            currentChar = ((num <= 0) ? '\0' : (char) num);
            currentPostion++;
        }
    }
}
