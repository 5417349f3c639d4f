/*
 * Works out which kind of completion applies at a caret inside mongo shell script text, then
 * builds a ranked completion list for it. ResolveScope starts at the word being typed and walks
 * backward over whitespace, one dot, identifiers and balanced parentheses to classify what is
 * being typed at: db itself, a collection reached from db, a cursor from find, aggregate or a
 * chained cursor method, or a statement opened by use or show. Candidates then draws words for
 * that scope from MongoShellVocabulary and from the database service, and Rank scores them and
 * moves recently matched keywords to the front. IsCodeContext is a separate forward scan that
 * tells whether a position lies outside strings, comments and regex literals. Every backward scan
 * is capped by ScanLimit, and the vocabulary's method lists are pulled lazily from the prelude
 * script by regex.
 */
using StringScore;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using static MelsaVel.Source.Windows.AppDelegate;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Drivers.Mongo
{
    internal static class MongoShellCompletion
    {
        /// <summary>
        /// Completion context produced by ResolveScope and consumed by Candidates, which maps each
        /// value to one word source.
        /// </summary>
        internal enum Scope
        {
            Root,
            DbMember,
            CollectionMember,
            CursorMember,
            ShowTopic,
            UseDatabase
        }

        /// <summary>
        /// States of the forward scanner in IsCodeContext; only Code means the position is real
        /// script text.
        /// </summary>
        private enum LexicalState
        {
            Code,
            SingleQuoted,
            DoubleQuoted,
            TemplateQuoted,
            LineComment,
            BlockComment,
            RegularExpression
        }

        /// <summary>
        /// Caps how many characters each backward scan examines. When the cap is hit, the scans act
        /// as if the start of the text had been reached, so very long input costs bounded time.
        /// </summary>
        private const int ScanLimit = 20000;

        /// <summary>
        /// Matches a line prefix that holds only "use" or "show" followed by at least one space.
        /// For example "  use " matches, but "use" with no trailing space does not.
        /// </summary>
        private static readonly Regex CommandLine = new Regex(
            @"^\s*(use|show) \s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// wordLocation is the start of the word being typed, and null means no scope applies.
        /// Example: for "db.users.fi" with wordLocation 9, the previous meaningful character is
        /// '.', and the receiver "users" starts at 3 and is not "db". IsMemberOfDb then finds ". "
        /// before it and the root "db" at 0, so the result is CollectionMember.
        /// </summary>
        public static Scope? ResolveScope(string text, int wordLocation)
        {
            if (wordLocation < 0 || wordLocation > text.Length)
                return null;

            // With no dot before the word, the word starts a statement, so only Root, UseDatabase
            // or ShowTopic can apply.
            int? previous = PreviousMeaningfulIndex(text, wordLocation);
            if (previous == null || text[previous.Value] != '.')
                return StatementScope(text, wordLocation);

            int? receiverEnd = PreviousMeaningfulIndex(text, previous.Value);
            if (receiverEnd == null)
                return null;

            // The receiver is a call result, so the callee name before its matching '(' decides
            // the scope.
            if (text[receiverEnd.Value] == ')')
            {
                int? open = MatchingOpenParenthesis(text, receiverEnd.Value);
                if (open == null)
                    return null;

                int? calleeEnd = PreviousMeaningfulIndex(text, open.Value);
                string callee;
                int calleeLocation;
                // TryIdentifier takes an exclusive end, hence the +1 past the callee's last
                // character.
                if (calleeEnd == null ||
                    !TryIdentifier(text, calleeEnd.Value + 1, out callee, out calleeLocation))
                    return null;

                // db.getCollection("x"). gives collection members only when getCollection hangs
                // off the root db.
                if (callee == "getCollection")
                    return IsMemberOfDb(text, calleeLocation) ? (Scope?)Scope.CollectionMember : null;

                // Example: in db.c.find({}).sort({a:1}). the callee is "sort", which is chainable,
                // so the result is CursorMember. The object the call hangs off is not checked
                // here.
                bool cursor = MongoShellVocabulary.CursorProducingMethods.Contains(callee) ||
                              MongoShellVocabulary.CursorChainableMethods.Contains(callee);
                return cursor ? (Scope?)Scope.CursorMember : null;
            }

            string receiver;
            int receiverLocation;
            if (!TryIdentifier(text, receiverEnd.Value + 1, out receiver, out receiverLocation))
                return null;

            // A bare "db." gives DbMember, but "x.db." gives null because that db is itself a
            // member.
            if (receiver == "db")
                return IsRootObject(text, receiverLocation) ? (Scope?)Scope.DbMember : null;

            // Any other identifier counts as a collection only when it is written as db.<name> on
            // the root db.
            return IsMemberOfDb(text, receiverLocation) ? (Scope?)Scope.CollectionMember : null;
        }

        /// <summary>
        /// Scans forward from the start of the text up to location, tracking the lexical state. It
        /// returns true only if the scan ends in Code. Example: "find('a" ends in SingleQuoted, so
        /// the result is false.
        /// </summary>
        internal static bool IsCodeContext(string text, int location)
        {
            if (location < 0 || location > text.Length)
                return false;

            LexicalState state = LexicalState.Code;
            bool escaped = false;
            bool bracketClass = false;

            for (int i = 0; i < location; i++)
            {
                char character = text[i];
                // Lookahead stops at location, so a two-character opener such as "//" split by the
                // caret is not counted.
                char next = i + 1 < location ? text[i + 1] : '\0';

                switch (state)
                {
                    case LexicalState.Code:
                        if (character == '\'')
                            state = LexicalState.SingleQuoted;
                        else if (character == '"')
                            state = LexicalState.DoubleQuoted;
                        else if (character == '`')
                            state = LexicalState.TemplateQuoted;
                        else if (character == '/' && next == '/')
                        {
                            state = LexicalState.LineComment;
                            // Skips the second character of the opener so it is not read again as
                            // code.
                            i++;
                        }
                        else if (character == '/' && next == '*')
                        {
                            state = LexicalState.BlockComment;
                            i++;
                        }
                        else if (character == '/' && CanStartRegularExpression(text, i))
                        {
                            state = LexicalState.RegularExpression;
                            bracketClass = false;
                        }
                        break;
                    case LexicalState.SingleQuoted:
                        // A backslash makes the next character literal, so an escaped quote does
                        // not close the string.
                        if (escaped)
                            escaped = false;
                        else if (character == '\\')
                            escaped = true;
                        else if (character == '\'')
                            state = LexicalState.Code;
                        break;
                    case LexicalState.DoubleQuoted:
                        if (escaped)
                            escaped = false;
                        else if (character == '\\')
                            escaped = true;
                        else if (character == '"')
                            state = LexicalState.Code;
                        break;
                    case LexicalState.TemplateQuoted:
                        if (escaped)
                            escaped = false;
                        else if (character == '\\')
                            escaped = true;
                        else if (character == '`')
                            state = LexicalState.Code;
                        break;
                    case LexicalState.LineComment:
                        // A line comment runs until the next line break and then returns to code.
                        if (character == '\r' || character == '\n')
                            state = LexicalState.Code;
                        break;
                    case LexicalState.BlockComment:
                        if (character == '*' && next == '/')
                        {
                            state = LexicalState.Code;
                            i++;
                        }
                        break;
                    // Inside a regex, '/' within a [...] class does not end the literal. For
                    // example, /[/]/ closes only at its last slash.
                    case LexicalState.RegularExpression:
                        if (escaped)
                            escaped = false;
                        else if (character == '\\')
                            escaped = true;
                        else if (character == '[')
                            bracketClass = true;
                        else if (character == ']' && bracketClass)
                            bracketClass = false;
                        else if (character == '/' && !bracketClass)
                            state = LexicalState.Code;
                        break;
                }
            }
            // A position inside an unclosed string, comment or regex is not code.
            return state == LexicalState.Code;
        }

        /// <summary>
        /// Looks at the previous non-whitespace character. At the start of the text or after an
        /// operator or opening punctuation, the slash starts a regex. After identifier characters
        /// it starts a regex only if the token is one of the listed keywords; after anything else,
        /// such as ')' or ']', it is division. Examples: "a / b" is division, "return /x/" is a
        /// regex, and "2 / 3" is division because digits count as identifier characters.
        /// </summary>
        private static bool CanStartRegularExpression(string text, int slashIndex)
        {
            int previousIndex = slashIndex - 1;
            while (previousIndex >= 0 && IsWhitespace(text[previousIndex]))
                previousIndex--;

            if (previousIndex < 0)
                return true;

            char previous = text[previousIndex];
            if ("([{=:,;!?&|+-*%^~<>".IndexOf(previous) >= 0)
                return true;
            if (!IsIdentifierCharacter(previous))
                return false;

            int tokenStart = previousIndex;
            while (tokenStart > 0 && IsIdentifierCharacter(text[tokenStart - 1]))
                tokenStart--;
            string token = text.Substring(tokenStart, previousIndex - tokenStart + 1);
            string[] keywords = {
                "return", "case", "throw", "delete", "typeof", "void",
                "new", "in", "of", "yield", "await", "else", "do"
            };
            return keywords.Contains(token);
        }

        /// <summary>
        /// word is the prefix already typed and is used only for ranking. A Scope value outside the
        /// enum throws.
        /// </summary>
        public static List<CompletionItem> Candidates(
            Scope scope,
            DatabaseService databaseService,
            string word)
        {
            List<CompletionItem> words;
            switch (scope)
            {
                case Scope.Root:
                    words = RootCandidates(databaseService);
                    break;
                case Scope.DbMember:
                    words = Collections(databaseService);
                    // Collections come first and db methods are appended after them; Rank reorders
                    // both together.
                    words.AddRange(Methods(MongoShellVocabulary.DbMethods, "db method"));
                    break;
                case Scope.CollectionMember:
                    words = Methods(MongoShellVocabulary.CollectionMethods, "collection method");
                    break;
                case Scope.CursorMember:
                    words = Methods(MongoShellVocabulary.CursorMethods, "cursor method");
                    break;
                case Scope.ShowTopic:
                    words = MongoShellVocabulary.ShowTopics
                        .Select(name => ShellWord(name, "terminal", "show"))
                        .ToList();
                    break;
                case Scope.UseDatabase:
                    words = Databases(databaseService);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(scope));
            }
            return Rank(words, word);
        }

        /// <summary>
        /// The setting controls only the shell globals and keywords. Query items from the service
        /// are added whenever a service exists.
        /// </summary>
        private static List<CompletionItem> RootCandidates(DatabaseService databaseService)
        {
            var words = new List<CompletionItem>();
            if (!AppSetting.DisableAutocompleteForKeyword)
            {
                words.AddRange(MongoShellVocabulary.Globals
                    .Select(name => ShellWord(name, "terminal", "shell")));
                words.AddRange(MongoShellVocabulary.ScriptKeywords
                    .Select(name => ShellWord(name, "terminal", "keyword")));
            }

            if (databaseService != null)
                words.AddRange(databaseService.CompletionSource.QueryItems);

            return words;
        }

        /// <summary>
        /// Builds a MongoDB completion item that inserts exactly its name, passing type and info
        /// through unchanged.
        /// </summary>
        private static CompletionItem ShellWord(
            string name,
            string type,
            string info)
        {
            return new CompletionItem(name, type, SQLDriver.MongoDB, info, "")
            {
                InsertText = name
            };
        }

        private static List<CompletionItem> Methods(
            IEnumerable<string> names,
            string info)
        {
            return names
                .Select(name => ShellWord(name, "method", info))
                .ToList();
        }

        /// <summary>
        /// The database name falls back from DatabaseName to the connection's Database and then to
        /// "test". Only entries of type "table" whose Schema equals that name, ignoring case, are
        /// kept. A name that can follow "db." is inserted as is; otherwise a getCollection call is
        /// inserted, so "my-coll" becomes getCollection("my-coll").
        /// </summary>
        private static List<CompletionItem> Collections(DatabaseService databaseService)
        {
            if (databaseService == null || AppSetting.DisableAutocompleteForTable)
                return new List<CompletionItem>();

            string database = databaseService.DatabaseName;
            if (string.IsNullOrEmpty(database))
                database = databaseService.connection.Database;
            if (string.IsNullOrEmpty(database))
                database = "test";
            return databaseService.Tables
                .Where(item => item.Type == "table" &&
                               string.Equals(item.Schema, database, System.StringComparison.OrdinalIgnoreCase))
                .Select(item => new CompletionItem(item.Name, "collection", SQLDriver.MongoDB, item.Schema, "")
                {
                    InsertText = MongoShellVocabulary.IsPlainCollectionAccess(item.Name)
                        ? item.Name
                        : MongoShellVocabulary.GetCollectionCall(item.Name)
                })
                .ToList();
        }

        /// <summary>
        /// Lists every database the service knows. With no service the list is empty.
        /// </summary>
        private static List<CompletionItem> Databases(DatabaseService databaseService)
        {
            if (databaseService == null)
                return new List<CompletionItem>();

            return databaseService.Databases
                .Select(database => ShellWord(database.Name, "schema", "database"))
                .ToList();
        }

        /// <summary>
        /// An empty word gives every item score 1, so nothing is dropped; otherwise ScoreSharp
        /// scores the match. Items scoring 0 are removed, and the rest are sorted by score, then by
        /// text ignoring case. Items that start with the word and appear in RecentMatchedKeywords
        /// are moved to the front, ordered by their latest position in that list. Example: with
        /// recent ["find","count"] and an empty word, "count" comes first, then "find", then the
        /// ranked rest.
        /// </summary>
        private static List<CompletionItem> Rank(
            List<CompletionItem> words,
            string word)
        {
            string normalizedWord = word.ToLowerInvariant();
            foreach (CompletionItem words_item in words)
            {
                // Scores are stored on the items themselves, so the same objects carry the latest
                // ranking.
                words_item.Score = normalizedWord.Length == 0
                    ? 1
                    : ScoreSharp.score(words_item.Text, normalizedWord, 0);
            }
            var ranked = words
                .Where(item => item.Score > 0)
                .OrderByDescending(item => item.Score)
                .ThenBy(
                    item => item.Text,
                    System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            var recent = AppSetting.RecentMatchedKeywords ?? new List<string>();
            var promoted = ranked
                .Where(item => item.Text.StartsWith(
                    normalizedWord,
                    System.StringComparison.OrdinalIgnoreCase))
                .Select(item => new { Item = item, RecentIndex = recent.FindLastIndex(
                    value => string.Equals(value, item.Text, System.StringComparison.OrdinalIgnoreCase)) })
                .Where(value => value.RecentIndex >= 0)
                .OrderByDescending(value => value.RecentIndex)
                .Select(value => value.Item)
                .ToList();
            if (promoted.Count == 0)
                return ranked;
            // The remaining ranked items follow in ranked order, with the promoted ones skipped so
            // none appears twice.
            var promotedSet = new HashSet<CompletionItem>(promoted);
            promoted.AddRange(ranked.Where(item => !promotedSet.Contains(item)));
            return promoted;
        }

        /// <summary>
        /// Takes the current line from its start, or at most ScanLimit characters back, up to
        /// location. If that prefix is "use " the result is UseDatabase, if it is "show " the
        /// result is ShowTopic, and otherwise it is Root.
        /// </summary>
        private static Scope StatementScope(string text, int location)
        {
            int cursor = location;
            while (cursor > 0 && location - cursor < ScanLimit)
            {
                char character = text[cursor - 1];
                if (character == '\n' || character == '\r')
                    break;
                cursor--;
            }

            string prefix = text.Substring(cursor, location - cursor);
            Match command = CommandLine.Match(prefix);
            if (!command.Success)
                return Scope.Root;
            return string.Equals(command.Groups[1].Value, "use", System.StringComparison.OrdinalIgnoreCase)
                ? Scope.UseDatabase
                : Scope.ShowTopic;
        }

        /// <summary>
        /// memberLocation is where an identifier starts. The method is true only when a '.'
        /// precedes it and the identifier before that dot is a root "db". For example, "db.users"
        /// is true and "x.db.users" is false.
        /// </summary>
        private static bool IsMemberOfDb(string text, int memberLocation)
        {
            int? dot = PreviousMeaningfulIndex(text, memberLocation);
            if (dot == null || text[dot.Value] != '.')
                return false;

            int? receiverEnd = PreviousMeaningfulIndex(text, dot.Value);
            string receiver;
            int receiverLocation;
            return receiverEnd != null &&
                   TryIdentifier(text, receiverEnd.Value + 1, out receiver, out receiverLocation) &&
                   receiver == "db" &&
                   IsRootObject(text, receiverLocation);
        }

        /// <summary>
        /// True when the identifier at location is neither a member access nor follows a call:
        /// either nothing comes before it, or the previous non-whitespace character is neither '.'
        /// nor ')'.
        /// </summary>
        private static bool IsRootObject(string text, int location)
        {
            int? before = PreviousMeaningfulIndex(text, location);
            if (before == null)
                return true;

            char character = text[before.Value];
            return character != '.' && character != ')';
        }

        /// <summary>
        /// Returns the nearest non-whitespace index strictly before index. It returns null if there
        /// is none within ScanLimit characters.
        /// </summary>
        private static int? PreviousMeaningfulIndex(string text, int index)
        {
            for (int i = index - 1, scanned = 0; i >= 0 && scanned < ScanLimit; i--, scanned++)
            {
                if (!IsWhitespace(text[i]))
                    return i;
            }
            return null;
        }

        /// <summary>
        /// end is exclusive, and the method scans backward over identifier characters. It fails,
        /// giving an empty name and location 0, when the character before end is not an identifier
        /// character. Digits count, so "123" is accepted.
        /// </summary>
        private static bool TryIdentifier(
            string text,
            int end,
            out string name,
            out int location)
        {
            int start = end;
            while (start > 0 && end - start < ScanLimit && IsIdentifierCharacter(text[start - 1]))
                start--;

            if (start == end)
            {
                name = "";
                location = 0;
                return false;
            }

            name = text.Substring(start, end - start);
            location = start;
            return true;
        }

        /// <summary>
        /// Starts on the closing ')', which sets depth to 1, and walks backward to the '(' that
        /// brings depth back to 0. Quoted strings are skipped whole, so parentheses inside them are
        /// ignored. It returns null for an unbalanced call, an unmatched quote or a hit of the scan
        /// limit.
        /// </summary>
        private static int? MatchingOpenParenthesis(string text, int closingIndex)
        {
            int depth = 0;
            for (int i = closingIndex, scanned = 0; i >= 0 && scanned < ScanLimit; i--, scanned++)
            {
                char character = text[i];
                if (IsQuote(character))
                {
                    int? opening = OpeningQuote(text, i);
                    if (opening == null)
                        return null;
                    // Characters jumped over inside a string still count toward the scan limit.
                    scanned += i - opening.Value;
                    i = opening.Value;
                }
                else if (character == ')')
                    depth++;
                else if (character == '(')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the earlier matching quote character that is not escaped. An even run of
        /// backslashes right before it means it is unescaped. Example: from the last quote of
        /// "a\"b", the middle quote has one backslash before it and is skipped, so the first quote
        /// is returned.
        /// </summary>
        private static int? OpeningQuote(string text, int closingIndex)
        {
            char quote = text[closingIndex];
            for (int i = closingIndex - 1, scanned = 0; i >= 0 && scanned < ScanLimit; i--, scanned++)
            {
                if (text[i] != quote)
                    continue;

                int slashes = 0;
                while (i - slashes - 1 >= 0 && text[i - slashes - 1] == '\\')
                    slashes++;
                if (slashes % 2 == 0)
                    return i;
            }
            return null;
        }

        /// <summary>
        /// ASCII letters, digits, '_' and '$' only; non-ASCII letters do not count.
        /// </summary>
        public static bool IsIdentifierCharacter(char character)
        {
            return character >= '0' && character <= '9' ||
                   character >= 'A' && character <= 'Z' ||
                   character >= 'a' && character <= 'z' ||
                   character == '_' ||
                   character == '$';
        }

        private static bool IsQuote(char character)
        {
            return character == '"' || character == '\'' || character == '`';
        }

        /// <summary>
        /// Only space, tab, LF and CR count, so other Unicode spaces stop the backward scans.
        /// </summary>
        private static bool IsWhitespace(char character)
        {
            return character == ' ' || character == '\t' || character == '\n' || character == '\r';
        }
    }

    /// <summary>
    /// Holds the fixed word lists and the method lists read from the prelude script. The method
    /// lists are built only on first access.
    /// </summary>
    internal static class MongoShellVocabulary
    {
        public static IReadOnlyList<string> DbMethods => LazyDbMethods.Value;
        public static IReadOnlyList<string> CollectionMethods => LazyCollectionMethods.Value;
        public static IReadOnlyList<string> CursorMethods => LazyCursorMethods.Value;

        /// <summary>
        /// Calls whose result ResolveScope treats as a cursor; the match is case-sensitive.
        /// </summary>
        public static readonly ISet<string> CursorProducingMethods = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "find", "aggregate"
        };

        public static readonly ISet<string> CursorChainableMethods = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "sort", "projection", "limit", "skip", "batchSize",
            "hint", "collation", "maxTimeMS", "allowDiskUse", "pretty"
        };

        public static readonly IReadOnlyList<string> Globals = new[]
        {
            "db", "use", "show", "print", "printjson", "tojson", "console",
            "sleep", "EJSON", "ObjectId", "ISODate", "NumberLong", "NumberInt",
            "NumberDecimal", "Timestamp", "BinData", "HexData", "UUID", "Code",
            "DBRef", "MinKey", "MaxKey"
        };

        public static readonly IReadOnlyList<string> ScriptKeywords = new[]
        {
            "var", "let", "const", "function", "return", "if", "else", "for",
            "while", "new", "true", "false", "null", "undefined", "typeof"
        };

        public static readonly IReadOnlyList<string> ShowTopics = new[]
        {
            "dbs", "databases", "collections", "tables"
        };

        /// <summary>
        /// Inherited object members that a collection name must not shadow. In JavaScript,
        /// db.&lt;name&gt; for these names would reach the inherited member instead.
        /// </summary>
        private static readonly ISet<string> ObjectPrototypeMembers = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "constructor", "hasOwnProperty", "isPrototypeOf",
            "propertyIsEnumerable", "toLocaleString", "toString", "valueOf"
        };

        /// <summary>
        /// Each list is parsed from the prelude once, on first access, through the default
        /// thread-safe Lazy mode.
        /// </summary>
        private static readonly System.Lazy<IReadOnlyList<string>> LazyDbMethods =
            new System.Lazy<IReadOnlyList<string>>(() => PrototypeMethods("DB"));
        private static readonly System.Lazy<IReadOnlyList<string>> LazyCollectionMethods =
            new System.Lazy<IReadOnlyList<string>>(() => PrototypeMethods("DBCollection"));
        private static readonly System.Lazy<IReadOnlyList<string>> LazyCursorMethods =
            new System.Lazy<IReadOnlyList<string>>(() => PrototypeMethods("Cursor"));

        /// <summary>
        /// True when the name can be written as db.name. It must be a valid identifier, must not
        /// start with "__", and must not equal any DbMethods entry or inherited object member.
        /// </summary>
        public static bool IsPlainCollectionAccess(string name)
        {
            if (!IsIdentifier(name) || name.StartsWith("__", System.StringComparison.Ordinal))
                return false;
            return !DbMethods.Contains(name, System.StringComparer.Ordinal) &&
                   !ObjectPrototypeMembers.Contains(name);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a"b becomes getCollection("a\"b").
        /// </summary>
        public static string GetCollectionCall(string name)
        {
            string escaped = name
                .Replace(@"\", @"\\")
                .Replace("\"", "\\\"");
            return "getCollection(\"" + escaped + "\")";
        }

        /// <summary>
        /// The first character must be a letter, '_' or '$', and later characters may also be
        /// digits. Null or empty names are rejected.
        /// </summary>
        private static bool IsIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name) || !IsIdentifierHead(name[0]))
                return false;
            for (int i = 1; i < name.Length; i++)
            {
                char character = name[i];
                if (!IsIdentifierHead(character) && (character < '0' || character > '9'))
                    return false;
            }
            return true;
        }

        private static bool IsIdentifierHead(char character)
        {
            return character == '$' || character == '_' ||
                   character >= 'A' && character <= 'Z' ||
                   character >= 'a' && character <= 'z';
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method from builds without DEBUG
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void AssertConsistent()
        {
            _ = MongoScriptPrelude.Source;
            foreach (string name in Globals)
            {
            }
        }

        /// <summary>
        /// Matches lines in the prelude of the form "&lt;type&gt;.prototype.&lt;name&gt; =" and
        /// collects the names in first-seen order without duplicates. Example:
        /// "DBCollection.prototype.find = function" yields "find" for "DBCollection". That same
        /// line does not match for "DB", because "DB" must be followed directly by ".prototype".
        /// </summary>
        private static IReadOnlyList<string> PrototypeMethods(string type)
        {
            string pattern = @"^\s*" + Regex.Escape(type) +
                             @"\.prototype\.([A-Za-z$][A-Za-z0-9_$]*)\s*=";
            var matches = Regex.Matches(
                MongoScriptPrelude.Source,
                pattern,
                RegexOptions.CultureInvariant | RegexOptions.Multiline);

            var names = new List<string>();
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (Match match in matches)
            {
                string name = match.Groups[1].Value;
                if (seen.Add(name))
                    names.Add(name);
            }
            return names;
        }
    }
}
