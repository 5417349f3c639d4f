using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Tokenizers
{
    /// <summary>
    /// Finds where the statements of a script end. Each Symbol token stands at the zero-based
    /// position of a statement's closing ';', so a statement runs from the character after the
    /// previous token through the token's Position. Quotes, comments, BEGIN/CASE ... END blocks
    /// and $tag$ bodies hide their ';'. After "DELIMITER x" at a statement start, ';' ends nothing
    /// until a "DELIMITER ;" line, whose ';' ends the whole section (Tokenizer's
    /// TrimDelimiterIfNeeded then cuts it into statements).
    /// </summary>
    public class QueryTokenizer
    {
        private const int CancellationCheckInterval = 4096;
        private const int ProgressInterval = 65536;

        private readonly TextReader reader;
        private readonly CancellationToken cancellationToken;
        private readonly Action<int> processedChanged;
        /// <summary>MySQL and MariaDB know no $tag$ bodies.</summary>
        private readonly bool isMySQL;
        /// <summary>MySQL and MariaDB, and an unknown driver, take backslash escapes in quotes.</summary>
        private readonly bool backslashEscapes;
        /// <summary>The PostgreSQL family reads '#' as an operator, not as a comment.</summary>
        private readonly bool isPostgreSQL;
        private readonly StringBuilder buffer = new StringBuilder();

        private char currentChar;
        private bool atEnd;
        /// <summary>Starts at -1, so after the first read it is the current character's index.</summary>
        private int currentPosition = -1;
        private int skipSymbol = 0;
        private string currentDollarTag = "";
        private bool isInDollarBody = false;
        private string previousWord = "";
        /// <summary>Whether anything other than whitespace and comments was read since the last statement end.</summary>
        private bool statementHasContent = false;
        private string statementDelimiter;
        private bool hasDelimiter = false;

        public QueryTokenizer(string source, SQLDriver? driver = null)
            : this(new StringReader(source ?? throw new ArgumentNullException("source")), driver, CancellationToken.None, null)
        {
        }

        public QueryTokenizer(TextReader reader, SQLDriver? driver, CancellationToken cancellationToken, Action<int> processedChanged)
        {
            this.reader = reader ?? throw new ArgumentNullException("reader");
            this.cancellationToken = cancellationToken;
            this.processedChanged = processedChanged;
            isMySQL = driver is SQLDriver.MySQL or SQLDriver.MariaDB;
            isPostgreSQL = driver is SQLDriver.PostgreSQL or SQLDriver.Greenplum or SQLDriver.Cockroach
                or SQLDriver.Redshift or SQLDriver.Vertica;
            backslashEscapes = driver == null || isMySQL;
            ReadNextChar();
        }

        public void Close()
        {
            reader.Dispose();
        }

        /// <summary>
        /// Every statement end of the script, in order, and whether the script switched the
        /// terminator with a DELIMITER command.
        /// </summary>
        public (Queue<Token>, bool) GetTokens()
        {
            var tokens = new Queue<Token>();
            while (!atEnd)
            {
                var token = ReadToken();
                if (token != null)
                {
                    tokens.Enqueue(token);
                }
            }
            processedChanged?.Invoke(currentPosition);
            return (tokens, hasDelimiter);
        }

        public Token GetFirstToken()
        {
            while (!atEnd)
            {
                var token = ReadToken();
                if (token != null)
                {
                    return token;
                }
            }
            return null;
        }

        public Token GetLastToken()
        {
            var tokens = GetTokens().Item1;
            Token last = null;
            foreach (var token in tokens)
            {
                last = token;
            }
            return last;
        }

        private Token ReadToken()
        {
            switch (currentChar)
            {
                case '\"':
                case '\'':
                case '`':
                    statementHasContent = true;
                    SkipString(currentChar, backslashEscapes);
                    return null;
                case '[':
                    statementHasContent = true;
                    SkipString(']', false);
                    return null;
                case '-':
                    ReadNextChar();
                    if (currentChar == '-')
                    {
                        SkipLine();
                    }
                    else
                    {
                        statementHasContent = true;
                    }
                    return null;
                case '#':
                    if (isPostgreSQL)
                    {
                        statementHasContent = true;
                        ReadNextChar();
                    }
                    else
                    {
                        SkipLine();
                    }
                    return null;
                case '/':
                    ReadNextChar();
                    if (currentChar == '*')
                    {
                        SkipBlockComment();
                    }
                    else
                    {
                        statementHasContent = true;
                    }
                    return null;
            }

            if (statementDelimiter != null)
            {
                return ReadDelimitedToken();
            }

            switch (currentChar)
            {
                case '$':
                    statementHasContent = true;
                    ReadNextChar();
                    if (!isMySQL)
                    {
                        var tag = ReadWord().ToUpperInvariant();
                        if (currentChar == '$')
                        {
                            // A $tag$ opens a body; the same tag closes it.
                            if (!isInDollarBody)
                            {
                                isInDollarBody = true;
                                currentDollarTag = tag;
                            }
                            else if (tag == currentDollarTag)
                            {
                                isInDollarBody = false;
                                currentDollarTag = "";
                            }
                            ReadNextChar();
                        }
                    }
                    return null;
                case ';':
                    if (previousWord == "BEGIN" && skipSymbol > 0)
                    {
                        // "BEGIN;" starts a transaction, not a block.
                        skipSymbol--;
                    }
                    previousWord = "";
                    if (skipSymbol == 0 && !isInDollarBody)
                    {
                        var token = new Token(TokenType.Symbol, ";", currentPosition);
                        statementHasContent = false;
                        ReadNextChar();
                        return token;
                    }
                    ReadNextChar();
                    return null;
            }

            if (char.IsLetterOrDigit(currentChar) || currentChar == '_')
            {
                var atStatementStart = !statementHasContent;
                statementHasContent = true;
                var word = ReadWord().ToUpperInvariant();
                if (isInDollarBody)
                {
                    return null;
                }
                if (atStatementStart && word == "DELIMITER")
                {
                    return ReadDelimiterCommand();
                }
                CountBlocks(word);
                return null;
            }

            if (!char.IsWhiteSpace(currentChar))
            {
                statementHasContent = true;
            }
            ReadNextChar();
            return null;
        }

        /// <summary>
        /// BEGIN and CASE open a block, END closes one unless it ends an IF, WHILE, REPEAT or LOOP.
        /// BEGIN followed by TRANSACTION, WORK or TRAN starts a transaction and opens nothing; the
        /// word after END opens nothing either.
        /// </summary>
        private void CountBlocks(string word)
        {
            if (previousWord == "BEGIN" && (word == "TRANSACTION" || word == "WORK" || word == "TRAN") && skipSymbol > 0)
            {
                skipSymbol--;
            }
            var afterEnd = previousWord == "END";
            previousWord = word;
            if (afterEnd)
            {
                // "END CASE" closes the CASE block; the END has counted it already.
                return;
            }
            if (word == "BEGIN" || word == "CASE")
            {
                skipSymbol++;
            }
            else if (word == "END" && skipSymbol > 0)
            {
                while (!atEnd && char.IsWhiteSpace(currentChar))
                {
                    ReadNextChar();
                }
                var next = ReadWord().ToUpperInvariant();
                if (next.Length > 0) previousWord = next;
                if (next != "IF" && next != "WHILE" && next != "REPEAT" && next != "LOOP")
                {
                    skipSymbol--;
                }
                if (next == "END")
                {
                    // A nested CASE closes with END END; the second END closes the outer block.
                    previousWord = "";
                    CountBlocks(next);
                }
            }
        }

        /// <summary>
        /// After "DELIMITER": reads the new terminator. "DELIMITER ;" is left to the statement it
        /// starts; any other terminator starts a section where only "DELIMITER ;" ends a statement.
        /// </summary>
        private Token ReadDelimiterCommand()
        {
            while (!atEnd && (currentChar == ' ' || currentChar == '\t'))
            {
                ReadNextChar();
            }
            var builder = new StringBuilder();
            var lastPosition = currentPosition;
            while (!atEnd && !char.IsWhiteSpace(currentChar))
            {
                builder.Append(currentChar);
                lastPosition = currentPosition;
                ReadNextChar();
            }
            var delimiter = builder.ToString();
            if (delimiter.Length == 0 || delimiter == ";")
            {
                if (statementDelimiter != null && delimiter == ";")
                {
                    statementDelimiter = null;
                    statementHasContent = false;
                    skipSymbol = 0;
                    previousWord = "";
                    return new Token(TokenType.Symbol, ";", lastPosition);
                }
                return null;
            }
            statementDelimiter = delimiter;
            hasDelimiter = true;
            return null;
        }

        /// <summary>
        /// Inside a DELIMITER section every ';' belongs to the bodies; a DELIMITER word first on
        /// its line switches the terminator again.
        /// </summary>
        private Token ReadDelimitedToken()
        {
            if (char.IsLetter(currentChar))
            {
                var atLineStart = IsAtLineStart();
                var word = ReadWord().ToUpperInvariant();
                if (atLineStart && word == "DELIMITER")
                {
                    return ReadDelimiterCommand();
                }
                return null;
            }
            ReadNextChar();
            return null;
        }

        private readonly StringBuilder currentLine = new StringBuilder();

        private bool IsAtLineStart()
        {
            for (var i = 0; i < currentLine.Length - 1; i++)
            {
                if (!char.IsWhiteSpace(currentLine[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips to the closing character, or to the end of the text when there is none.
        /// </summary>
        private void SkipString(char end, bool backslashEscapes)
        {
            ReadNextChar();
            while (!atEnd && currentChar != end)
            {
                if (backslashEscapes && currentChar == '\\')
                {
                    ReadNextChar();
                }
                ReadNextChar();
            }
            ReadNextChar();
        }

        private void SkipLine()
        {
            while (!atEnd && currentChar != '\n')
            {
                ReadNextChar();
            }
            ReadNextChar();
        }

        private void SkipBlockComment()
        {
            ReadNextChar();
            while (!atEnd)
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

        private string ReadWord()
        {
            while (!atEnd && (char.IsLetterOrDigit(currentChar) || currentChar == '_'))
            {
                buffer.Append(currentChar);
                ReadNextChar();
            }
            var text = buffer.ToString();
            buffer.Clear();
            return text;
        }

        private void ReadNextChar()
        {
            if (atEnd)
            {
                return;
            }
            var value = reader.Read();
            currentPosition++;
            if (value < 0)
            {
                atEnd = true;
                currentChar = '\0';
                return;
            }
            currentChar = (char)value;
            if (currentChar == '\n')
            {
                currentLine.Clear();
            }
            else
            {
                currentLine.Append(currentChar);
            }
            if (currentPosition % CancellationCheckInterval == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (currentPosition > 0 && currentPosition % ProgressInterval == 0)
            {
                processedChanged?.Invoke(currentPosition);
            }
        }
    }
}
