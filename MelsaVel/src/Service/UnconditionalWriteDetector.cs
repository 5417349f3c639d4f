using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Models;
using MelsaVel.Source.Tokenizers;
namespace MelsaVel.Source.Service
{
        /// <remarks>Detect SQL statements that cannot change anything, and updates and deletes that lack a <c>WHERE</c> clause.</remarks>
        public static class UnconditionalWriteDetector {
									/// <summary>The dialect of the engine on the other end, or null for an engine with nothing to smart about.</summary>
								public static SQLLexerDialect? Dialect(SQLDriver? driver) {
									// Several drivers share one lexer dialect; a driver missing
									// from every list returns null, and Check then reports nothing
									// for any of its statements.
									if (driver is SQLDriver.MySQL or SQLDriver.MariaDB or SQLDriver.LibSQL or SQLDriver.CloudflareD1) return SQLLexerDialect.MySQL;
									if (driver is SQLDriver.PostgreSQL or SQLDriver.Greenplum or SQLDriver.Cockroach or SQLDriver.Redshift or SQLDriver.Vertica) return SQLLexerDialect.PostgreSQL;
									if (driver is SQLDriver.SQLite or SQLDriver.Oracle) return SQLLexerDialect.SQLite;
									if (driver is SQLDriver.MicrosoftSQLServer) return SQLLexerDialect.SQLServer;
									if (driver is SQLDriver.Snowflake) return SQLLexerDialect.Snowflake;
									if (driver is SQLDriver.DuckDB) return SQLLexerDialect.DuckDB;
									if (driver is SQLDriver.Athena) return SQLLexerDialect.Athena;
									return null;
								}

								/// <summary>What each statement in a batch is unconditional about, index for index with <paramref name="statements"/>; empty where nothing is.</summary>
								public static List<List<Finding>> Check(IReadOnlyList<string> statements, SQLDriver? driver) {
									List<List<Finding>> results = new(statements.Count);
									SQLLexerDialect? dialect = Dialect(driver);
									// Only SQL Server scripts are treated as batches, where a
									// routine definition runs up to the next GO rather than
									// covering the whole text.
									bool isBatch = driver == SQLDriver.MicrosoftSQLServer;
									foreach (string statement in statements) {
										List<Finding> findings = new();
										// A null statement, an unknown dialect or text with
										// neither verb gives an empty list, so results always keep
										// one entry for each input statement.
										if (dialect is { } d && statement != null && MayWrite(statement)) findings = Findings(statement, SQLTokenLexer.Tokenize(statement, d), isBatch);
										results.Add(findings);
									}
									return results;
								}

								/// <summary>Whether the work is worthwhile: only an update or a delete can be unconditional, so a statement with neither is passed over without being scanned.</summary>
								public static bool MayWrite(string statement) => statement.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0 || statement.IndexOf("delete", StringComparison.OrdinalIgnoreCase) >= 0;

								/// <summary>Where unconditional updates and deletes are among a statement's words, at offsets relative to that statement.</summary>
								/// <param name="text">The statement; also the source of content to copy when the duplicate test asks for some spelling of a word.</param>
								/// <param name="tokens">Its tokens, offsets relative to <paramref name="text"/>.</param>
								/// <param name="isBatch">Whether the engine may run several statements on one round trip, the <c>GO</c>s bounding what a <c>CREATE PROCEDURE</c> body swallowed.</param>
								/// <returns>The findings, in source reading order; empty where there are none.</returns>
								public static List<Finding> Findings(string text, IReadOnlyList<SQLToken> tokens, bool isBatch) {
									List<Finding> findings = new();
									List<Atom> atoms = new(tokens.Count);
									foreach (SQLToken token in tokens) if (Atom.Make(token, text) is { } atom) atoms.Add(atom);
									if (atoms.Count == 0) return findings;
									// Outside a batch a leading CREATE, ALTER, or EXPLAIN without
									// ANALYZE makes the whole statement harmless, so nothing is
									// scanned.
									if (!isBatch && NeverRuns(atoms)) return findings;
									// Only a THEN after the first MERGE is a WHEN MATCHED branch,
									// whose UPDATE or DELETE has no WHERE of its own.
									int firstMerge = atoms.FindIndex(atom => atom.Word == "MERGE");
									int index = 0;
									while (index < atoms.Count) {
											// Jumps to the GO so that writes inside a procedure,
											// function, trigger or view body are never reported;
											// the GO itself is scanned next.
											if (isBatch && RoutineEnd(atoms, index) is { } goAt) { index = goAt; continue; }
											if (atoms[index].Verb is { } verb) {
													if (IsStatementVerb(atoms, index, firstMerge)) if (Unconditional(atoms, index, verb) is { } finding) findings.Add(finding);
											}
											index++;
									}
									return findings;
								}

								static Dictionary<string, string> BuildKeywords() {
									Dictionary<string, string> keywords = new(StringComparer.OrdinalIgnoreCase);
									void Add(IEnumerable<string> words) {
											foreach (string word in words) keywords[word] = word;
									}
									Add(ClauseWords);
									Add(StatementWords);
									Add(RoutineWords);
									// Only words found here get a Word on their atom; every other
									// word, including table names, is canonicalised to "".
									Add(new[] {"EXPLAIN", "DESCRIBE", "DESC", "ANALYZE", "ANALYSE", "THEN", "STATISTICS", "CASE", "WHERE", "LIMIT", "TOP", "SHARE", "EXCLUSIVE", "MODE", "IN", "SET", "BY", "NULL", "DEFAULT"});
									return keywords;
								}

								static readonly HashSet<string> ClauseWords = new() {"ON", "FOR", "OF", "AFTER", "BEFORE", "OR", "GRANT", "REVOKE", "DENY", "DO", "KEY", "INSTEAD"};
								static readonly HashSet<string> StatementWords = new() {"SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE", "DECLARE", "EXEC", "EXECUTE", "PRINT", "BEGIN", "END", "ELSE", "GO", "RETURN", "COMMIT", "ROLLBACK", "CREATE", "ALTER", "DROP", "USE", "WHILE", "IF", "CALL", "RAISERROR", "THROW"};
								static readonly HashSet<string> RoutineWords = new() {"PROC", "PROCEDURE", "FUNCTION", "TRIGGER", "VIEW"};
								static readonly Dictionary<string, string> Keywords = BuildKeywords();

								/// <summary>Whether a statement provably cannot change anything: an <c>EXPLAIN</c> without <c>ANALYZE</c>, or a <c>CREATE</c> or <c>ALTER</c>.</summary>
								static bool NeverRuns(List<Atom> atoms) {
									string first = atoms[0].Word;
									if (first == "CREATE" || first == "ALTER") return true;
									if (first == "EXPLAIN" || first == "DESCRIBE" || first == "DESC") return !atoms.Exists(atom => atom.Word == "ANALYZE" || atom.Word == "ANALYSE");
									return false;
								}

								/// <summary>Where a <c>CREATE</c> or <c>ALTER</c> of a routine at an index ends, at the next <c>GO</c> or the end of the atoms; null where no routine begins there.</summary>
								static int? RoutineEnd(List<Atom> atoms, int index) {
									string first = atoms[index].Word;
									if (first != "CREATE" && first != "ALTER") return null;
									bool isRoutine = false;
									// The routine word has to appear within the four atoms after
									// CREATE or ALTER, which leaves room for something such as OR
									// ALTER in between.
									for (int i = index + 1; i < Math.Min(atoms.Count, index + 5); i++) {
											if (RoutineWords.Contains(atoms[i].Word ?? "")) {
													isRoutine = true;
													break;
											}
									}
									if (!isRoutine) return null;
									int end = index + 1;
									while (end < atoms.Count && atoms[end].Word != "GO") end++;
									return end;
								}

								public enum Verb {Update, Delete}

								readonly struct Atom {
									private Atom(SQLTokenKind kind, int start, int length, string word, string lastWord, bool isPhrase, char symbol) {
											Kind = kind;
											Start = start;
											Length = length;
											Word = word;
											LastWord = lastWord;
											IsPhrase = isPhrase;
											Symbol = symbol;
									}
									public SQLTokenKind Kind { get; }
									public int Start { get; }
									public int Length { get; }
									public string Word { get; }
									public string LastWord { get; }
									public bool IsPhrase { get; }
									public char Symbol { get; }
									public int End => Start + Length;
									public Verb? Verb => !IsPhrase && Word == "UPDATE" ? UnconditionalWriteDetector.Verb.Update : !IsPhrase && Word == "DELETE" ? UnconditionalWriteDetector.Verb.Delete : null;

									public static Atom? Make(SQLToken token, string text) {
											if (token.Kind is SQLTokenKind.Whitespace or SQLTokenKind.Comment) return null;
											// Tokens with offsets outside the text are dropped
											// rather than letting Substring throw.
											if (token.Start < 0 || token.Length <= 0 || token.Start + token.Length > text.Length) return null;
											string first = null, last = null;
											bool isPhrase = false;
											if (token.Kind is SQLTokenKind.ReservedWord or SQLTokenKind.Word) {
												int words = 0;
												int index = token.Start;
												int end = token.Start + token.Length;
												while (index < end) {
														// Step past any gap between the words of a phrase, so that one word is never folded together with the next.
														while (index < end && Char.IsWhiteSpace(text[index])) index++;
														if (index >= end) break;
														int wordStart = index;
														while (index < end && !Char.IsWhiteSpace(text[index])) index++;
														string word = Canonical(text, wordStart, index - wordStart);
														if (words == 0) first = word;
														last = word;
														words++;
												}
												// A multi-word token such as "DELETE FROM" is a
												// phrase: Word holds its first word and LastWord its
												// last, and a phrase never counts as a verb.
												isPhrase = words > 1;
											}
											char symbol = token.Kind == SQLTokenKind.Other && token.Length == 1 ? text[token.Start] : '\0';
											return new Atom(token.Kind, token.Start, token.Length, first, last, isPhrase, symbol);
									}

									/// <summary>
									/// Anything longer than LongestKeyword (10) is skipped without
									/// a lookup, so a long identifier costs no substring.
									/// </summary>
									static string Canonical(string text, int start, int length) => length > UnconditionalWriteDetector.LongestKeyword ? "" : UnconditionalWriteDetector.Keywords.TryGetValue(text.Substring(start, length), out string word) ? word : "";
								}

								/// <summary>Whether the word at an index begins a statement, as opposed to naming something in the one before it.</summary>
								static bool IsStatementVerb(List<Atom> atoms, int index, int firstMerge) {
									if (index > 0) {
										Atom before = atoms[index - 1];
										if (before.Symbol == ',' || before.Symbol == '.') return false;
										if (before.LastWord is { } lastWord) {
											// A verb after a clause word such as ON or FOR is part
											// of a trigger, grant or key clause, unless the ON
											// closes a SET option such as "SET NOCOUNT ON".
											if (ClauseWords.Contains(lastWord) && !EndsOption(atoms, index - 1)) return false;
											if (lastWord == "THEN" && firstMerge >= 0 && firstMerge < index) return false;
										}
									}
									if (IsName(atoms, index)) return false;
									if (atoms[index].Verb == UnconditionalWriteDetector.Verb.Update && index + 1 < atoms.Count) {
											// UPDATE STATISTICS <table>, with the table named optionally.
											if (atoms[index + 1].Word == "STATISTICS") return false;
									}
									if (atoms[index].Verb == UnconditionalWriteDetector.Verb.Update && index > 0) {
											if (atoms[index - 1].LastWord == "SHARE" && IsLockModeShare(atoms, index - 1) && index + 1 < atoms.Count) {
													if (atoms[index + 1].Word is "EXCLUSIVE" or "MODE") return false;
											}
									}
									return true;
								}

								/// <summary>Whether a <c>SHARE</c> word makes up the lock mode <c>LOCK TABLE x IN [ROW] SHARE [UPDATE] MODE</c>; the spelling may render each word separately, or as the one phrase it reads as in English.</summary>
								static bool IsLockModeShare(List<Atom> atoms, int share) {
									Atom atom = atoms[share];
									if (atom.IsPhrase) return atom.Word == "IN";
									return share > 0 && atoms[share - 1].LastWord == "IN";
								}

								/// <summary>From the verb, the finding with the words that limit it; null where a word says it is conditional.</summary>
								static Finding Unconditional(List<Atom> atoms, int index, Verb verb) {
									// Parentheses and CASE...END are tracked so that a WHERE
									// inside a subquery or an END inside a CASE neither satisfies
									// nor ends the outer statement.
									int depth = 0, caseDepth = 0;
									bool isLimited = false;
									Atom last = atoms[index];
									int i = index + 1;
									while (i < atoms.Count) {
											Atom atom = atoms[i];
											if (atom.Kind == SQLTokenKind.Function) break;
											if (atom.Symbol == '(') depth++;
											else if (atom.Symbol == ')') {
													// A ')' at depth zero means the verb sat inside an
													// enclosing bracket, so the statement ends there.
													if (depth == 0) break;
													depth--;
											}
											else if (depth == 0) {
													if (atom.Symbol == ';') break;
													if (atom.Word is { } word) {
														if (word == "CASE") caseDepth++;
														else if (word == "END" && caseDepth > 0) caseDepth--;
														else if (caseDepth == 0) {
															// Any WHERE at the top level makes the statement
															// conditional, whatever follows it.
															if (word == "WHERE") return null;
															// LIMIT or TOP still leaves the write unconditional,
															// but is reported so the warning can say it is
															// bounded.
															if (!IsName(atoms, i) && (word is "LIMIT" or "TOP")) isLimited = true;
															else if (!IsName(atoms, i) && BeginsStatement(atoms, i)) break;
														}
													}
											}
											last = atom;
											i++;
									}
									int start = atoms[index].Start;
									// The span runs from the verb to the last atom before the
									// stop, so a trailing ';' or the next statement is not
									// included.
									return new Finding(verb, start, last.End - start, isLimited);
								}

								/// <summary>Whether a word names something, the table or a column, on either side of which it looks like a word in its own right.</summary>
								static bool IsName(List<Atom> atoms, int index) {
									if (index > 0) {
											Atom before = atoms[index - 1];
											if (before.Symbol == ',' || before.Symbol == '.' || before.Symbol == '=') return true;
											if (before.LastWord == "SET" || before.LastWord == "BY") return true;
									}
									if (index + 1 < atoms.Count) {
											Atom after = atoms[index + 1];
											if (after.Symbol == '=' || after.Symbol == '.') return true;
									}
									return false;
								}

								/// <summary>Whether an <c>ON</c> ends an option set by a <c>SET</c> shortly before it, so that the word after it begins a statement.</summary>
								static bool EndsOption(List<Atom> atoms, int index) {
									if (atoms[index].LastWord != "ON") return false;
									// Looks back at most eight atoms and gives up at punctuation
									// or at another statement word, so an ON far from its SET is
									// not read as an option.
									for (int i = index - 1; i >= 0 && i >= index - 8; i--) {
											Atom atom = atoms[i];
											if (atom.Symbol == ';' || atom.Symbol == '(' || atom.Symbol == ')' || atom.Symbol == '=') return false;
											if (atom.Word == "SET" || atom.LastWord == "SET") {
													string afterSet = atom.IsPhrase && atom.Word == "SET" ? atom.LastWord : i + 1 < index ? atoms[i + 1].Word : null;
													// "SET NULL" and "SET DEFAULT" are foreign key
													// actions, as in "ON DELETE SET NULL", not options,
													// so their ON still belongs to a clause.
													return afterSet is not "NULL" and not "DEFAULT";
											}
											if (atom.Word is {} word && StatementWords.Contains(word)) return false;
									}
									return false;
								}

								/// <summary>Whether the word begins a statement of its own, not a clause of the one to its left, where such a word exists in both.</summary>
								static bool BeginsStatement(List<Atom> atoms, int index) {
									if (atoms[index].Word is not {} word) return false;
									if (!StatementWords.Contains(word)) return false;
									// "IF(" is the function form, not the start of an IF
									// statement.
									if (word == "IF" && index + 1 < atoms.Count && atoms[index + 1].Symbol == '(') return false;
									return true;
								}

								private const int LongestKeyword = 10;

            /// <summary>What the parse found, the offsets absolute to the text.</summary>
            public sealed class Finding {
												public Finding(Verb verb, int start, int length, bool isLimited) {
														Verb = verb;
														Start = start;
														Length = length;
														IsLimited = isLimited;
												}

												public Verb Verb { get; }
												public int Start { get; }
												public int Length { get; }
												public bool IsLimited { get; }
            }
        }
}
