/*
 * Checks the SQL text helpers: the formatter, the one-line compactor, the script splitters and the
 * query parameter finder. Split builds a DatabaseService that holds only a driver name, so the
 * splitting rules follow that dialect, and returns the statement list from
 * DatabaseHelper.SplitQueries. StreamSplit runs StreamTokenizer over a UTF-8 stream and collects
 * each token's Value until GetNextToken returns null. The pieces from both splitters keep the
 * whitespace after the previous terminator, so later statements begin with a space or a newline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MelsaVel.Source.Tokenizers;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Service;
using MelsaVel.Source.SqlFormatting;
using MelsaVel.Source.Utils;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>The SQL text jobs: Beautify SQL, splitting a script for running, query parameters.</summary>
    public class SqlTextTests
    {
        private static List<string> Split(string driver, string script)
        {
            var databaseSv = new DatabaseService(new Connection { DriverName = driver });
            // Item1 of the returned tuple is the list of statements; the other item is not used
            // here.
            return DatabaseHelper.SplitQueries(databaseSv, script).Item1;
        }

        // ---- Beautify SQL, as TextEditor.BeautifySQL calls it ----

        [Fact]
        public void BeautifyPutsEachClauseOnItsLineIndentedAsTheSettingsSay()
        {
            // IndentType 1 indents with TabWidthSpaces spaces, which gives the two-space indent in
            // the expected text; IndentType 0 in the next test gives tabs.
            var setting = new Setting { TabWidthSpaces = 2, IndentType = 1 };
            string formatted = SQLFormatter.Format("select a, b from t where x = 1",
                SQLFormatterLanguages.FromMelsaVelDriverIdentifier("MySQL"), setting.GetSQLFormatterOptions());
            Assert.Equal("select\n  a,\n  b\nfrom\n  t\nwhere\n  x = 1", formatted);
        }

        [Fact]
        public void BeautifyIndentsWithTabsUnlessTheSettingsAskForSpaces()
        {
            var setting = new Setting { TabWidthSpaces = 2, IndentType = 0 };
            string formatted = SQLFormatter.Format("select a from t",
                SQLFormatterLanguages.FromMelsaVelDriverIdentifier("PostgreSQL"), setting.GetSQLFormatterOptions());
            Assert.Equal("select\n\ta\nfrom\n\tt", formatted);
        }

        [Fact]
        public void BeautifyKeepsStringsWholeByTheDialectsEscapeRule()
        {
            // Default options indent with two spaces, as every expected string in the tests that
            // use them shows.
            var options = new SQLFormatterOptions();
            // MySQL: \' escapes the quote, so the string runs to the second quote.
            Assert.Equal("select\n  'a\\' from b'",
                SQLFormatter.Format("select 'a\\' from b'", SQLFormatterLanguages.FromMelsaVelDriverIdentifier("mysql"), options));
            // PostgreSQL: 'a\' is a whole string; "from" after it is a keyword.
            Assert.Equal("select\n  'a\\'\nfrom\n  b",
                SQLFormatter.Format("select 'a\\' from b", SQLFormatterLanguages.FromMelsaVelDriverIdentifier("postgresql"), options));
        }

        [Fact]
        public void BeautifyReadsColumnsListedAfterTheAsterisk()
        {
            // The comma after the asterisk starts a new column line instead of being taken as part
            // of the *.
            string formatted = SQLFormatter.Format("select *, a from t",
                SQLFormatterLanguages.FromMelsaVelDriverIdentifier("MySQL"), new SQLFormatterOptions());
            Assert.Equal("select\n  *,\n  a\nfrom\n  t", formatted);
        }

        // ---- Compacting a query onto one line, as CustomQuery.UglifyQuery calls it ----

        [Fact]
        public void CompactingAQueryKeepsTheTextAfterABlockComment()
        {
            Assert.Equal("select /* all */a, b from t", new Tokenizer("select /* all */a,\n  b from t").UglifyQuery());
        }

        // ---- Splitting a script for running (DatabaseHelper.SplitQueries -> QueryTokenizer) ----

        [Fact]
        public void ScriptSplitsAtEachSemicolonOutsideQuotesAndComments()
        {
            string script = "SELECT 1; SELECT 'a;b', \"c;d\", `e;f`; -- x;y\nSELECT 2; /* ; */ SELECT 3";
            Assert.Equal(new List<string>
            {
                "SELECT 1;",
                " SELECT 'a;b', \"c;d\", `e;f`;",
                " -- x;y\nSELECT 2;",
                " /* ; */ SELECT 3"
            }, Split("MySQL", script));
        }

        [Fact]
        public void ProcedureBodiesStayWholeButTransactionsAndCaseEndStatements()
        {
            string body = "CREATE PROCEDURE p() BEGIN IF a THEN SELECT 1; END IF; " +
                          "WHILE b DO SELECT 2; END WHILE; CASE c WHEN 1 THEN SELECT 3; END CASE; END;";
            // The inner semicolons of IF, WHILE and CASE blocks stay inside the procedure, and
            // only the body's final END; closes the statement.
            Assert.Equal(new List<string> { body, " SELECT 4;" }, Split("MySQL", body + " SELECT 4;"));

            // BEGIN followed directly by a semicolon starts a transaction, not a block, so it is a
            // statement of its own.
            Assert.Equal(new List<string> { "BEGIN;", " UPDATE t SET a = 1;", " COMMIT;" },
                Split("PostgreSQL", "BEGIN; UPDATE t SET a = 1; COMMIT;"));
            Assert.Equal(new List<string> { "START TRANSACTION;", " BEGIN WORK;", " SELECT 1;" },
                Split("MySQL", "START TRANSACTION; BEGIN WORK; SELECT 1;"));
        }

        [Fact]
        public void CaseEndFollowedByAnAliasClosesTheCase()
        {
            // END closes the CASE whatever the alias after it starts with (here r, l, i, w).
            string script = "SELECT CASE WHEN a > 0 THEN 1 END rank, CASE WHEN b THEN 2 END lvl FROM t; " +
                            "SELECT CASE WHEN c THEN 3 END items, CASE WHEN d THEN 4 END weight FROM u; SELECT 5;";
            Assert.Equal(new List<string>
            {
                "SELECT CASE WHEN a > 0 THEN 1 END rank, CASE WHEN b THEN 2 END lvl FROM t;",
                " SELECT CASE WHEN c THEN 3 END items, CASE WHEN d THEN 4 END weight FROM u;",
                " SELECT 5;"
            }, Split("MySQL", script));
        }

        [Fact]
        public void NestedCaseClosedByEndEndEndsItsStatement()
        {
            // Each END closes one CASE, so the semicolon after END END ends the statement.
            Assert.Equal(new List<string> { "SELECT CASE WHEN a THEN CASE WHEN b THEN 1 END END FROM t;", " SELECT 2;" },
                Split("MySQL", "SELECT CASE WHEN a THEN CASE WHEN b THEN 1 END END FROM t; SELECT 2;"));
        }

        [Fact]
        public void PostgresDollarBodiesHideTheirSemicolons()
        {
            // Both named ($body$) and empty ($$) dollar quotes hide the semicolons inside them.
            string function = "CREATE FUNCTION f() RETURNS int AS $body$ BEGIN RETURN 1; END; $body$ LANGUAGE plpgsql;";
            string anonymous = " DO $$ BEGIN PERFORM 1; END $$;";
            Assert.Equal(new List<string> { function, anonymous, " SELECT 2;" },
                Split("PostgreSQL", function + anonymous + " SELECT 2;"));
        }

        [Fact]
        public void MySqlDelimiterSectionRunsItsBodiesWithTheirOwnTerminator()
        {
            string script = "DELIMITER $$\n" +
                            "CREATE PROCEDURE p() BEGIN SELECT '$$'; END$$\n" +
                            "CREATE PROCEDURE q() BEGIN SELECT 2; END$$\n" +
                            "DELIMITER ;\n" +
                            "SELECT 3;";
            // The DELIMITER lines are removed and each $$ terminator outside quotes becomes ";";
            // the '$$' inside quotes stays. Both bodies come back as one piece, and the next piece
            // starts with the newline after "DELIMITER ;".
            Assert.Equal(new List<string>
            {
                "CREATE PROCEDURE p() BEGIN SELECT '$$'; END;\nCREATE PROCEDURE q() BEGIN SELECT 2; END;",
                "\nSELECT 3;"
            }, Split("MySQL", script));
        }

        [Fact]
        public void BackslashEscapesQuotesInMySqlButNotInPostgres()
        {
            string script = "SELECT 'a\\'; SELECT 'b';";
            // PostgreSQL: 'a\' ends at the second quote, so the first ';' ends a statement.
            Assert.Equal(new List<string> { "SELECT 'a\\';", " SELECT 'b';" }, Split("PostgreSQL", script));
            // MySQL: \' stays inside the string, which runs to the quote before b; no ';' ends anything.
            Assert.Equal(new List<string> { script }, Split("MySQL", script));
        }

        [Fact]
        public void HashStartsACommentInMySqlButIsAnOperatorInPostgres()
        {
            // In MySQL # comments out the rest of the line, so its ";" is ignored and the
            // statement ends at "2;"; in PostgreSQL # is an operator and the first ";" ends the
            // statement.
            Assert.Equal(new List<string> { "SELECT 1 # x; y\n, 2;", " SELECT 3;" },
                Split("MySQL", "SELECT 1 # x; y\n, 2; SELECT 3;"));
            Assert.Equal(new List<string> { "SELECT 5 # 3;", " SELECT 2;" },
                Split("PostgreSQL", "SELECT 5 # 3; SELECT 2;"));
        }

        // ---- Importing a SQL file (ImportSQLWindow.StartImporting -> StreamTokenizer) ----

        private static List<string> StreamSplit(string script)
        {
            var tokenizer = new StreamTokenizer(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(script))));
            var statements = new List<string>();
            // GetNextToken returns null once the stream is used up.
            for (var token = tokenizer.GetNextToken(); token != null; token = tokenizer.GetNextToken())
            {
                statements.Add(token.Value);
            }
            return statements;
        }

        [Fact]
        public void ImportedScriptSplitsAfterTransactionStartsAndCaseEnds()
        {
            // BEGIN TRANSACTION; and BEGIN WORK; are statements of their own, so the insert and
            // the COMMIT split off after them.
            Assert.Equal(new List<string> { "BEGIN TRANSACTION;", " INSERT INTO t VALUES (1);", " BEGIN WORK;", " COMMIT;" },
                StreamSplit("BEGIN TRANSACTION; INSERT INTO t VALUES (1); BEGIN WORK; COMMIT;"));
            Assert.Equal(new List<string> { "SELECT CASE WHEN a THEN 1 END FROM t;", " SELECT CASE WHEN b THEN 2 END items FROM u;", " SELECT 3;" },
                StreamSplit("SELECT CASE WHEN a THEN 1 END FROM t; SELECT CASE WHEN b THEN 2 END items FROM u; SELECT 3;"));
            Assert.Equal(new List<string> { "SELECT CASE WHEN a THEN CASE WHEN b THEN 1 END END FROM t;", " SELECT 2;" },
                StreamSplit("SELECT CASE WHEN a THEN CASE WHEN b THEN 1 END END FROM t; SELECT 2;"));
            // The character right after END starts what follows it: here a quoted alias.
            Assert.Equal(new List<string> { "SELECT CASE WHEN a THEN 1 END \"label\" FROM t;", " SELECT 2;" },
                StreamSplit("SELECT CASE WHEN a THEN 1 END \"label\" FROM t; SELECT 2;"));
        }

        [Fact]
        public void ImportedScriptEndsAStatementAtTheTerminatorAfterAPositionalParameter()
        {
            // $1 is a positional parameter, not the start of a dollar quote, so the ";" right
            // after it ends the statement.
            Assert.Equal(new List<string> { "PREPARE q AS SELECT * FROM t WHERE id = $1;", " EXECUTE q(1);" },
                StreamSplit("PREPARE q AS SELECT * FROM t WHERE id = $1; EXECUTE q(1);"));
        }

        // ---- Query parameters, as CustomQuery.CheckAndReplaceVariables finds and fills them ----

        [Fact]
        public void QueryParametersAreFoundOutsideStringsAndFilledFromTheBack()
        {
            // AppDelegate (the setting's QueryParamsRegex) loads WPF, so the ':name' pattern of
            // setting 0 is handed in directly.
            string query = "SELECT * FROM t WHERE id = :id AND name = ':skip' AND owner = :owner.name;";
            // The pattern matches a colon followed by word characters and dots, so ":owner.name"
            // is one parameter without the trailing ";"; ':skip' is inside a string and is not
            // found.
            List<SQLVariable> variables = new QueryParamsTokenizer(query, false).GetVariables(":[\\w.]+");
            Assert.Equal(new[] { ":id", ":owner.name" }, variables.ConvertAll(v => v.Name));

            variables[0].Value = "42";
            variables[1].Value = "'bo'";
            // Filling from the last parameter back keeps the earlier Start offsets valid:
            // replacing ":id" (3 characters) with "42" (2 characters) first would shift every
            // later start by -1.
            for (int i = variables.Count - 1; i >= 0; i--)
            {
                query = StringUtils.Replace(query, variables[i].Start, variables[i].Length, variables[i].Value);
            }
            Assert.Equal("SELECT * FROM t WHERE id = 42 AND name = ':skip' AND owner = 'bo';", query);
        }
    }
}
