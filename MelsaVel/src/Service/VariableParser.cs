/*
 * Scans a SQL-like text for names and the aliases written after them, collecting them in Results.
 * The constructor primes currentChar with the first character. Parse then pulls elements one by
 * one through ReadElement, which reads bare words with ReadWord and quoted or bracketed names with
 * ReadString, and drops whitespace and words in AutoCompletionSource.Words. After one pass the
 * reader is closed, so a second Parse adds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service
{
    public class VariableParser
{ 
        public class VariableToken
        {
            public string Variable { get; private set; }
            public string Allias { get; private set; } = "";
            public VariableToken(string variable)
            {

                Variable = variable;

            }

            public void SetAllias(string allias)
{

                Allias = allias;
            }
            /// <summary>
            /// Falls back to Variable while no alias is set, since Allias starts empty.
            /// </summary>
            public string DisplayName => string.IsNullOrEmpty(Allias) ? Variable : Allias;

        }

        StringReader reader;
        StringBuilder buffer;
        readonly char[] Brackets = new char[] { '[', '"', '`', '\'' };
        readonly char[] Breaks = new char[] { ' ', '\r', '\n', '\t' };
        string PrevVarirable;
        bool IsClosed;
        char currentChar;
        char EscapeChar;
        bool End => currentChar == '\0';
        public List<VariableToken> Results { get; } = new();
        public VariableParser(string source,char escape)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            EscapeChar = escape;
            buffer = new StringBuilder();
            reader = new StringReader(source);
            ReadNextChar();
        }
        private void Close()
        {
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }
            IsClosed = true;
        }

        public void Parse()
        {
            if (IsClosed)
            {
                return;
            }
            List<string> allvar = new();
            while (!End)
            {
                string nextStr = ReadElement();
                if (nextStr != null)
                {
                    // A name already collected only becomes the candidate owner of a following
                    // alias and is not added again.
                    if (allvar.Contains(nextStr))
                    {
                        PrevVarirable = nextStr;
                        continue;
                    }
                    else if (string.IsNullOrWhiteSpace(nextStr))
                    {
                        // Punctuation comes back as "" and breaks the link between a name and a
                        // possible alias. Whitespace and keywords come back as null and do not.
                        PrevVarirable = null;
                        continue;
                    }
                    else if (!string.IsNullOrEmpty(PrevVarirable))
                    {//allaise Checking
                        // A new name right after another name becomes that name's alias, so "a b"
                        // gives a with alias b, while "a, b" gives two names.
                        if (nextStr.IsNotQuotedOrQuotedWithEscape(EscapeChar))
                        {
                            Results.Find(o=>o.Variable == PrevVarirable)?.SetAllias(nextStr);
                        }
                        PrevVarirable = null;
                        continue;
                    }

                    Results.Add(new VariableToken(nextStr));
                    PrevVarirable = nextStr;

                    allvar.Add(nextStr);
                }
            }

            Close();
        }

        string ReadElement()
        {
            if (Breaks.Contains(currentChar))
            {
                ReadNextChar();
                return null;
            }
            if (Char.IsLetterOrDigit(currentChar) || Brackets.Contains(currentChar) || currentChar == '_')
            {
                string str;
                if (Brackets.Contains(currentChar))
                {
                    char prev = currentChar;
                    char escape = CloseQuote(currentChar);
                    // The name keeps its delimiters, so [my col] is returned as "[my col]". An
                    // unterminated one still gets the closing character appended.
                    str = $"{prev}{ReadString(escape)}{escape}";
                }
                else
                {
                    str = ReadWord();
                }

                // ignore SQL Keywords and empty strings 
                if (!string.IsNullOrWhiteSpace(str) && !AutoCompletionSource.Words.Contains(str.ToLower()))
                {
                   return str;
                }
                // Skips one more character past a dropped word. Because null leaves PrevVarirable
                // alone, a name after a keyword can still become the alias of the name before it.
                ReadNextChar();
                return null;
            }
            ReadNextChar();
            return "";
        }

        string ReadWord()
        {
            // && binds before ||, so quotes, brackets and underscores extend the word without the
            // End check. '\0' matches none of them, so the loop still stops.
            while (!End && Char.IsLetterOrDigit(currentChar) || (Brackets.Contains(currentChar) || currentChar == '_'))
            {
                buffer.Append(currentChar);
                ReadNextChar();
            }
            string str = buffer.ToString();
            buffer.Clear();
            return str;
        }

        string ReadString(char end)
        {
            // Skips the opening delimiter here and the closing one after the loop.
            ReadNextChar();
            while (!End && currentChar != end)
            {
                buffer.Append(currentChar);
                ReadNextChar();
            }
            ReadNextChar();
            string str = buffer.ToString();
            buffer.Clear();
            return str;
        }

        void ReadNextChar()
        {
            int num = reader.Read();
            // Read returns -1 at end of input, and that or a literal NUL both become '\0', which
            // every loop treats as the end.
            currentChar = (char)(ushort)((num > 0) ? num : 0);
        }

        char CloseQuote(char escape)
        {
            return escape switch
            {
                '"' => '"',
                '\'' => '\'',
                '[' => ']',
                '`' => '`',
                _ => ' ',
            };
        }

    }

}
