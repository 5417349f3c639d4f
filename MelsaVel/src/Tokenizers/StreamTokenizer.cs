/*
 * Splits a SQL script from a file or stream into statements, handing out one token per
 * GetNextToken call. Every character read is appended to queryBuffer, so a statement's text is
 * whatever has built up since the last token was handed out. ReadToken returns a Symbol token with
 * that text when a terminator ends a statement, and GetNextToken returns the leftover text as a
 * Query token once the input runs out. Quotes, bracketed names and comments are skipped so that a
 * ';' inside them is ignored. The BEGIN/CASE depth, dollar-quoted bodies and a delimiter set by a
 * DELIMITER line decide whether a ';' ends a statement; while a custom delimiter is active, each
 * read goes through ReadDelimitedToken instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelsaVel;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Tokenizers
{

    public class StreamTokenizer
    {
        private StreamReader reader;
        private StringBuilder buffer;
        private char currentChar;
        /// <summary>
        /// Counts the characters read, starting at 1 after the first read in the constructor; each
        /// token carries this count at the moment it is handed out.
        /// </summary>
        private int currentPostion;
        /// <summary>
        /// Each character is appended as it becomes current, so this holds the statement so far,
        /// ending with currentChar.
        /// </summary>
        private StringBuilder queryBuffer;
        private int skipSymbol = 0;
        private string currentDelimiter = "";
        private bool isFunction = false;
        private string previousWord = "";
        /// <summary>
        /// Terminator set by a DELIMITER line; null means ';' ends statements.
        /// </summary>
        private string statementDelimiter;

        /// <summary>
        /// Failures while opening the file are logged, reported through Alert.ShowInMain and then
        /// rethrown.
        /// </summary>
        public StreamTokenizer(string path, Encoding encoding)
        {
            try
            {
                buffer = new StringBuilder();
                queryBuffer = new StringBuilder();
                reader = new StreamReader(path, encoding);
                ReadNextChar();
            } catch(Exception e)
            {
                AppDelegate.Logger($"Init StreamTokenizer error: {e.Message}");
                Alert.ShowInMain(e.Message, Localizer.Localized("Error"));
                throw e;
            }         
        }

        public StreamTokenizer(StreamReader reader)
        {
            this.reader = reader ?? throw new ArgumentNullException("reader");
            buffer = new StringBuilder();
            queryBuffer = new StringBuilder();
            ReadNextChar();
        }

        /// <summary>
        /// EndOfStream turns true as soon as the last character is read, while that character is
        /// still current and already in queryBuffer, so loops that test End stop before ReadToken
        /// examines it.
        /// </summary>
        private bool End => this.reader.EndOfStream;

        ~StreamTokenizer()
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
        /// Returns null once the input is used up and the buffer is empty. Statements ended by a
        /// terminator come back as Symbol tokens; the text left when the input runs out comes back
        /// as one Query token, even when it holds only whitespace.
        /// </summary>
        public Token GetNextToken()
        {
            if (reader == null)
            {
                return null;
            }
            // Once the input is used up and its last text handed out, there is nothing more.
            if (End && queryBuffer.Length == 0)
            {
                return null;
            }
            do
            {
                var token = ReadToken();
                if (token != null)
                    return token;
            } while (!End);
            // The text built up after the last terminator, including a final ';' that was still
            // current when End turned true, is handed out here, and the buffer is cleared so that
            // the next call returns null.
            if (queryBuffer.Length > 0)
            {
                var token = new Token(TokenType.Query, queryBuffer.ToString(), currentPostion);
                queryBuffer.Clear();
                return token;
            }
            return null;
        }

        /// <summary>
        /// Reads one construct in ';' mode and returns a Symbol token whose Value is the buffered
        /// statement including its ';', or null.
        /// </summary>
        private Token ReadToken()
        {
            if (statementDelimiter != null)
            {
                return ReadDelimitedToken(statementDelimiter);
            }
            switch (currentChar)
            {
                case '\"':
                case '\'':
                case '`':
                    SkipString(currentChar);
                    break;
                // Names in square brackets are skipped through ']', so a ';' inside them is
                // ignored.
                case '[':
                    SkipString(']');
                    break;
                case '-':
                    ReadNextChar();
                    if (currentChar == '-') {
                        SkipString('\n');
                    }
                    break;
                case '#':
                    SkipString('\n');
                    break;
                case '/':
                    ReadNextChar();
                    if (currentChar == '*')
                        SkipBlockComment();
                    break;
                // Only "$word$" changes state; a '$' followed by anything else just consumes the
                // word read after it.
                case '$':
                    ReadNextChar();
                    var word = ReadWord().ToUpper();
                    if(currentChar == '$')
                    {
                        if (isFunction)
                        {
                            if (word == currentDelimiter)
                            {
                                isFunction = false;
                                currentDelimiter = "";
                            }
                        }
                        else
                        {
                            isFunction = true;
                            currentDelimiter = word;
                        }
                        // Steps past the closing '$' of the tag; after $1 the next character, such
                        // as the terminator, is left to the next read.
                        ReadNextChar();
                    }
                    break;
                case 'B':
                case 'C':
                case 'E':
                case 'b':
                case 'c':
                case 'e':
                    var text = ReadWord().ToUpper();
                    previousWord = text;
                    if (text == "BEGIN" || text == "CASE")
                    {
                        skipSymbol++;
                    }
                    // A nested CASE closes with END END, so an END read after END closes one more
                    // block.
                    while (text == "END" && skipSymbol > 0)
                    {
                        while (!End && Char.IsWhiteSpace(currentChar))
                        {
                            ReadNextChar();
                        }
                        // END IF, END FOR, END WHILE, END REPEAT and END LOOP close no BEGIN/CASE
                        // block; any other word after END (END FROM, END rank) leaves it closed.
                        var next = Char.IsLetter(currentChar) ? ReadWord().ToUpper() : "";
                        if (next != "IF" && next != "FOR" && next != "WHILE" && next != "REPEAT" && next != "LOOP")
                        {
                            skipSymbol--;
                            // Ends the statement directly on "END;" when that closes the outermost
                            // block. Any other character after END is left to the next read, so a
                            // quote, comment or $tag$ that follows is still seen.
                            if(currentChar == ';' && skipSymbol == 0 && !isFunction)
                            {
                                var Token = new Token(TokenType.Symbol, queryBuffer.ToString(), currentPostion);
                                queryBuffer.Clear();
                                ReadNextChar();
                                return Token;
                            }
                        }
                        text = next;
                    }
                    break;
                // "BEGIN;" undoes the increment BEGIN made, and only a ';' at depth zero outside a
                // dollar-quoted body ends the statement. The buffer is cleared before stepping on,
                // so the next statement starts with the character after the ';'.
                case ';':
                    if(previousWord == "BEGIN")
                    {
                        skipSymbol--;
                    }
                    previousWord = "";
                    if (skipSymbol == 0 && !isFunction)
                    {
                        var tokenResult = new Token(TokenType.Symbol, queryBuffer.ToString(), currentPostion);
                        queryBuffer.Clear();
                        ReadNextChar();
                        return tokenResult;
                    }
                    else
                    {
                        ReadNextChar();
                    }
                    break;
                default:
                    // Words start only at letters or digits; every other character is consumed
                    // alone.
                    if (Char.IsLetterOrDigit(currentChar))
                    {
                        // Checked before ReadWord, while the buffer holds only the word's first
                        // letter beyond the text before it.
                        var atStart = IsAtStatementStart();
                        var upperWord = ReadWord().ToUpper();
                        // "BEGIN TRANSACTION", "BEGIN WORK" and "BEGIN TRAN" start a transaction,
                        // not a block.
                        if (previousWord == "BEGIN" && (upperWord == "TRANSACTION" || upperWord == "WORK" || upperWord == "TRAN") && skipSymbol > 0)
                        {
                            skipSymbol--;
                        }
                        previousWord = upperWord;
                        // DELIMITER as the first word of a statement switches the terminator for
                        // the rest of the input.
                        if (atStart && (previousWord == "DELIMITER"))
                        {
                            ReadDelimiterLine();
                        }
                    }
                    else
                    {
                        ReadNextChar();
                    }
                    break;
            }
            return null;
        }        
        
        /// <summary>
        /// Example: with delimiter "$$", a buffer of "SELECT 1$$" gives a Symbol token "SELECT 1;".
        /// </summary>
        private Token ReadDelimitedToken(string delimiter)
        {
            switch (currentChar)
            {
                case '\"':
                case '\'':
                case '`':
                    SkipString(currentChar);
                    return null;
                case '-':
                    ReadNextChar();
                    if (currentChar == '-')
                    {
                        SkipString('\n');
                    }
                    return null;
                case '#':
                    SkipString('\n');
                    return null;
                case '/':
                    // When the delimiter starts with '/', a '/' is not taken as the start of a
                    // comment and goes on to the delimiter match.
                    if (delimiter[0] != '/')
                    {
                        ReadNextChar();
                        if (currentChar == '*')
                        {
                            SkipBlockComment();
                        }
                        return null;
                    }
                    break;
            }
            if (currentChar == delimiter[0])
            {
                // On a mismatch the characters already read stay in the buffer as statement text,
                // and the mismatching character is examined by the next call.
                for (var i = 1; i < delimiter.Length; ++i)
                {
                    ReadNextChar();
                    if (currentChar != delimiter[i])
                    {
                        return null;
                    }
                }
                // Each delimiter character was appended to the buffer as it was read, so the last
                // delimiter.Length characters are cut off before ';' is added.
                var number = queryBuffer.ToString(0, queryBuffer.Length - delimiter.Length) + ";";
                var Token = new Token(TokenType.Symbol, number, currentPostion);
                queryBuffer.Clear();
                ReadNextChar();
                return Token;
            } else
            {
                // In this mode a DELIMITER line can also switch or reset the delimiter, but only
                // as the first word of a statement.
                if(Char.IsLetter(currentChar) && IsAtStatementStart())
                {
                    var text = ReadWord().ToUpper();
                    if (text == "DELIMITER")
                    {
                        ReadDelimiterLine();
                    }
                    return null;
                }
                ReadNextChar();
                return null;
            }
        }

        private bool IsAtStatementStart()
        {
            var length = queryBuffer.Length - 1;
            var i = 0;
            while (i < length)
            {
                var c = queryBuffer[i];
                if (Char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '#' || (c == '-' && i + 1 < length && queryBuffer[i + 1] == '-'))
                {
                    while (i < length && queryBuffer[i] != '\n')
                    {
                        ++i;
                    }
                    continue;
                }
                if (c == '/' && i + 1 < length && queryBuffer[i + 1] == '*'
                    && (i + 2 >= length || queryBuffer[i + 2] != '!'))
                {
                    for (i += 2; i < length && (queryBuffer[i - 1] != '*' || queryBuffer[i] != '/'); ++i)
                    {
                    }
                    i++;
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the new terminator after DELIMITER up to the next whitespace and skips the rest of
        /// the line. It clears the buffer so the DELIMITER command itself is never handed out.
        /// "DELIMITER ;" returns to ';' mode, and an empty argument leaves the mode unchanged.
        /// </summary>
        private void ReadDelimiterLine()
        {
            while (!End && (currentChar == ' ' || currentChar == '\t'))
            {
                ReadNextChar();
            }
            var stringBuilder = new StringBuilder();
            while (!End && !Char.IsWhiteSpace(currentChar))
            {
                stringBuilder.Append(currentChar);
                ReadNextChar();
            }
            // End turns true while the last character is still current, so a delimiter that ends
            // exactly at the end of the input needs that character added here.
            if (End && currentChar != '\0' && !char.IsWhiteSpace(currentChar))
            {
                stringBuilder.Append(currentChar);
            }
            while (!End && currentChar != '\n')
            {
                ReadNextChar();
            }
            if(stringBuilder.Length > 0)
            {
                statementDelimiter = stringBuilder.ToString() == ";" ? null : stringBuilder.ToString();
            }
            queryBuffer.Clear();
            ReadNextChar();
        }
 
        /// <summary>
        /// A backslash escapes the next character, so 'a\'b' continues past the escaped quote,
        /// while '\\' closes at the final quote.
        /// </summary>
        private void SkipString(char end)
        {
            var singleSlash = false; // check single backslash, as in '\\'
            ReadNextChar();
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
        /// '-' counts as a word character here, so "my-name" is read as one word.
        /// </summary>
        private string ReadWord()
        {
            while(
                Char.IsLetterOrDigit(currentChar) 
                || (currentChar == '_' || currentChar == '-')
            ) {
                buffer.Append(currentChar);
                ReadNextChar();
            }
            var result = buffer.ToString();
            buffer.Clear();
            return result;
        }

        private void ReadNextChar()
        {
            int num = this.reader.Read();
            this.currentChar = (0 < num) ? (char) num : '\0';
            // Appending as each character is read is what puts every character, terminators
            // included, into queryBuffer.
            this.queryBuffer.Append(this.currentChar);
            this.currentPostion++;
        }
    }
}
