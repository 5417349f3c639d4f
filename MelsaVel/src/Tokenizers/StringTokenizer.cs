/*
 * Squeezes SQL text onto one line. Runs of whitespace become a single space, that space is dropped
 * next to '*', quotes, backticks and ']', and quoted text and comments are copied unchanged.
 * GetNextToken calls ReadToken repeatedly; each call appends to the shared buffer, and only the
 * call that reaches the end of the stream returns the whole buffer as one String token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelsaVel.Source.Tokenizers
{
    public class StringTokenizer
    {
        private StreamReader reader;
        private StringBuilder buffer;

        private char currentChar;

        /// <summary>
        /// EndOfStream is true while the last character is still current, which is why ReadToken
        /// appends that character itself before returning.
        /// </summary>
        private bool End => reader.EndOfStream;

        /// <summary>
        /// The source is encoded as UTF-8 and read back through a StreamReader; a null source
        /// throws ArgumentNullException, which the catch rethrows.
        /// </summary>
        public StringTokenizer(string source)
        {
            try
            {
                if (source == null)
                {
                    throw new ArgumentNullException("source");
                }
                buffer = new StringBuilder();
                reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(source)));
                ReadNextChar();
            } catch(Exception e)
            {
                throw e;
            }
            
        }

        ~StringTokenizer()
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
        /// Returns the single String token holding the whole squeezed text, or null when the reader
        /// is null or no call produced a token.
        /// </summary>
        public Token GetNextToken()
        {
            if(reader == null)
            {
                return null;
            }
            do
            {
                var token = ReadToken();
                if (token != null)
                    return token;
            } while (!End);
            return null;
        }

        private Token ReadToken()
        {        
            // A space buffered just before '*', a quote, a backtick or ']' is removed, which
            // matches the whitespace rule that adds no space after those characters.
            if(buffer.Length > 0)
            {
                if (currentChar == '*' || currentChar == '\''
                || currentChar == '\"' || currentChar == '`' || currentChar == ']')
                {
                    if (buffer[buffer.Length - 1] == ' ')
                    {
                        buffer.Remove(buffer.Length - 1, 1);
                    }
                }
            }
                       
            switch (currentChar)
            {
                case '\"' :
                case '\'' :
                case '`' :
                    buffer.Append(currentChar);
                    SkipString(currentChar);
                    break;
                case '[' :
                    buffer.Append(currentChar);
                    SkipString(']');
                    break;
                case '-' :
                    buffer.Append(currentChar);
                    ReadNextChar();
                    if (currentChar == '-') {
                        buffer.Append(currentChar);
                        SkipString('\n');
                    }
                    break;
                case '#':
                    buffer.Append(currentChar);
                    SkipString('\n');
                    break;
                case '/' :   
                    buffer.Append(currentChar);
                    ReadNextChar();
                    if (currentChar == '*')
                        SkipBlockComment();
                    break;
                // Example: "SELECT  *  FROM t" becomes "SELECT*FROM t", since the space before '*'
                // is removed and none is added after it.
                case '\t' :
                case '\n' :
                case '\r' :
                case ' ' :
                    SkipSpaces();
                    if (buffer.Length > 0) 
                    {
                        var tempChar = buffer[buffer.Length - 1];
                        if (tempChar != '*' && tempChar != '\''
                            && tempChar != '\"' && tempChar != '`' && tempChar != ']')
                        {
                            buffer.Append(' ');
                        }
                    }
                    break;
                default :
                    buffer.Append(currentChar);
                    ReadNextChar();
                    break;
            }
            // Reached while the last character is current but not yet handled: it is appended
            // unless it is whitespace or '\0', and the whole buffer is returned with position 0.
            if (End) 
            {         
                if (currentChar != ' ' && currentChar != '\t' && currentChar != '\n' && currentChar != '\r' && currentChar != '\0' ) 
                {
                    buffer.Append(currentChar);
                }
                return new Token(TokenType.String, buffer.ToString(), 0);
            } 
            return null;
        }

        private void SkipSpaces()
        {
            ReadNextChar();
            while (!End && char.IsWhiteSpace(currentChar)) {                
                ReadNextChar();
            }
        }

        /// <summary>
        /// Copies every character read, including the closing one, into the buffer, so literals and
        /// line comments are kept as written; a backslash escapes the next character.
        /// </summary>
        private void SkipString(char end)
        {
            var singleSlash = false; // check single backslash, as in '\\'
            ReadNextChar();
            buffer.Append(currentChar);
            while (!End && (currentChar != end || singleSlash)) 
            {
                if (singleSlash)
                {
                    singleSlash = false;
                } else
                {
                    singleSlash = currentChar == '\\';
                }
                ReadNextChar();
                
                buffer.Append(currentChar);
            }
            ReadNextChar();
        }

        private void SkipBlockComment()
        {
            buffer.Append(currentChar);
            var prevChar = false;
            while (!End)
            {
                ReadNextChar();
                buffer.Append(currentChar);
                
                if (prevChar && currentChar == '/')
                {
                    ReadNextChar();
                    return;
                }
                prevChar = currentChar == '*';
            }
            ReadNextChar();
        }

        private void ReadNextChar()
        {
            int num = reader.Read();
            currentChar = (0 < num) ? (char)num : '\0';
        }
    }
}
