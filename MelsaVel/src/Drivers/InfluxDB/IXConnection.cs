/*
 * Adapts an InfluxDB client to the driver's connection interface and routes each query by its
 * type. Execute sends the query to one of six branches: a message-only result when there is no
 * client, a table listing, a database listing, a table description built from column metadata, an
 * empty success for blank text, or a plain SQL run. Whichever branch answers, Execute then stamps
 * start and end times in Unix milliseconds. Run converts returned rows into the shared result
 * shape; for fetches of a named item it prefers column types read from information_schema over
 * those observed in the data. The listing and query helpers catch exceptions and return them as
 * error results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.InfluxDB
{
	internal sealed class IXConnection : ConnectionInterface
	{
		/// <summary>
		/// Message holds the text Execute reports when there is no client, and ErrorString returns
		/// it as well.
		/// </summary>
		public IXConnection(InfluxDBClient client, string database, string message = "")
		{
			Client = client;
			Database = database;
			Message = message;
		}

		public InfluxDBClient? Client { get; }
		public string Database { get; }
		public string Message { get; set; }
		public IXErrorKind ErrorKind { get; set; }
		public bool IsBusy { get; set; }

		public string ErrorString()
		{
			return Message;
		}

		public string Escape(string value)
		{
			// Doubles single quotes so a value can sit inside a SQL string literal, as
			// CatalogColumns needs; it's becomes it''s.
			return value.Replace("'", "''");
		}

		public string? SSLCipher()
		{
			// Both TLS methods only report whether the client uses HTTPS: "HTTPS" if so, otherwise
			// an empty string, including when the client is null.
			return Client?.UsesHTTPS ?? false ? "HTTPS" : "";
		}

		public string? TLSVersion()
		{
			return Client?.UsesHTTPS ?? false ? "HTTPS" : "";
		}

		public bool ChangeEncoding(string encoding)
		{
			// Encoding changes are accepted without doing anything.
			return true;
		}

		public QueryResultInterface Execute(QueryParams q)
		{
			// Timing is measured around every branch, including the null-client one, and written
			// onto whichever result comes back.
			var started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
			QueryResultInterface result;
			if (Client == null)
			{
				result = new IXQueryResult() { Message = Message };
			}
			else if (q.Type == QueryType.Item)
			{
				result = Tables(q, Client);
			}
			else if (q.Type == QueryType.Database)
			{
				result = Databases(q, Client);
			}
			else
			{
				// A non-null table name here marks a request to describe that table, and it is
				// checked before the blank-text case.
				var creation = IXDatabase.CreationTable(q.Raw);
				if (creation != null)
				{
					result = Creation(q, creation, Client);
				}
				else if (string.IsNullOrWhiteSpace(q.Raw))
				{
					// Blank text succeeds with no columns or rows instead of being sent to the
					// server.
					result = new IXQueryResult() { Status = 0 };
				}
				else
				{
					result = Run(q, Client);
				}
			}

			result.StartTime = started;
			result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
			return result;
		}

		public void Execute(QueryParams q, ResultDelegate cb)
		{
			// The callback runs synchronously with true, even when the result carries an error.
			cb(true, Execute(q));
		}

		private IXQueryResult Run(QueryParams q, InfluxDBClient client)
		{
			var result = new IXQueryResult();
			try
			{
				var rows = client.Query(Database, q.Raw);
				// Columns start with the types reported alongside the rows, and a name with no
				// reported type falls back to Utf8.
				var columns = rows.Columns.Select(name => (name, rows.Types.TryGetValue(name, out var kind) ? kind : "Utf8")).ToList();
				if (q.Type == QueryType.Fetch && q.Item != null && !string.IsNullOrEmpty(q.Item.Name))
				{
					List<(string, string)>? catalog = null;
					try
					{
						// A catalog failure is swallowed so the fetch still returns, using the
						// observed types.
						catalog = CatalogColumns(q.Item.Name, client);
					}
					catch
					{
					}

					if (catalog != null && catalog.Count > 0)
					{
						// With no requested names, catalog order and types replace the observed
						// columns. Otherwise each Argv name keeps its position and takes its first
						// catalog type, then its observed type, then Utf8. For example, with Argv
						// time and host and a catalog holding only time, host gets its observed
						// type or Utf8.
						if (q.Argv.Length == 0)
						{
							columns = catalog;
						}
						else
						{
							var types = new Dictionary<string, string>();
							foreach (var (name, kind) in catalog)
							{
								if (!types.ContainsKey(name))
								{
									types[name] = kind;
								}
							}

							columns = q.Argv.Select(name => (name, types.TryGetValue(name, out var kind) ? kind : rows.Types.TryGetValue(name, out var observed) ? observed : "Utf8")).ToList();
						}
					}
				}

				result.SetColumns(columns, q.GuessTableName());
				// Each row is laid out in column order, and a column missing from a row becomes
				// null.
				result.Rows = result.MakeRows(rows.Rows.Select(row => columns.Select(column => row.TryGetValue(column.Item1, out var value) ? value.Text : null).ToList()).ToList());
				result.Status = 0;
				return result;
			}
			catch (Exception ex)
			{
				return new IXQueryResult(ex);
			}
		}

		private List<(string name, string kind)>? CatalogColumns(string table, InfluxDBClient client)
		{
			// ordinal_position keeps the table's own column order, and the escaped name sits
			// inside a quoted literal.
			var sql = "SELECT column_name, data_type FROM information_schema.columns"
				+ " WHERE table_schema = 'iox' AND table_name = '" + Escape(table) + "' ORDER BY ordinal_position";
			var info = client.Query(Database, sql, TimeSpan.FromSeconds(60));
			var columns = new List<(string, string)>();
			foreach (var row in info.Rows)
			{
				// Rows without column_name are skipped, and a missing data_type becomes Utf8.
				if (row.TryGetValue("column_name", out var name))
				{
					columns.Add((name.Text, row.TryGetValue("data_type", out var kind) ? kind.Text : "Utf8"));
				}
			}
			return columns;
		}

		private IXQueryResult Tables(QueryParams q, InfluxDBClient client)
		{
			var result = new IXQueryResult();
			try
			{
				var sql = "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema = 'iox' ORDER BY table_name";
				var rows = client.Query(Database, sql, TimeSpan.FromSeconds(60));
				result.SetColumns(new[] { ("table_name", "Utf8"), ("table_type", "Utf8") }, q.GuessTableName());
				result.Rows = result.MakeRows(rows.Rows.Select(row =>
				{
					row.TryGetValue("table_name", out var name);
					row.TryGetValue("table_type", out var kind);
					return new List<string?> { name.Text, kind.Text };
				}).ToList());
				result.Status = 0;
				return result;
			}
			catch (Exception ex)
			{
				return new IXQueryResult(ex);
			}
		}

		private static IXQueryResult Databases(QueryParams q, InfluxDBClient client)
		{
			var result = new IXQueryResult();
			try
			{
				// The list comes from the client's database listing rather than from a SQL query.
				var databases = client.Databases();
				result.SetColumns(new[] { ("database_name", "Utf8") }, q.GuessTableName());
				result.Rows = result.MakeRows(databases.Select(name => new List<string?> { name }).ToList());
				result.Status = 0;
				return result;
			}
			catch (Exception ex)
			{
				return new IXQueryResult(ex);
			}
		}

		// There is no CREATE TABLE in InfluxDB: a table takes its columns from the
		// data written to it.
		private IXQueryResult Creation(QueryParams q, string table, InfluxDBClient client)
		{
			// Strips the fixed marker line from the raw text; the remainder is run, and its rows
			// are read for column_name, data_type and column_kind.
			var sql = q.Raw.Substring("-- MelsaVel describes the InfluxDB table from its columns\n".Length);
			var rows = Run(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command), client);
			string text;
			// A failed describe query still yields a one-row result, with its message turned into
			// a SQL comment.
			if (rows.Status != 0)
			{
				text = "-- " + rows.Message;
			}
			else
			{
				var kinds = new Dictionary<string, List<string>>();
				foreach (var row in rows.Rows)
				{
					// Rows with no kind are counted as fields.
					var kind = row.Raw("column_kind") ?? "field";
					if (!kinds.TryGetValue(kind, out var columns))
					{
						columns = new List<string>();
						kinds[kind] = columns;
					}
					columns.Add(IXDatabase.Quote(row.Raw("column_name") ?? "") + " " + row.Raw("data_type"));
				}

				var lines = new List<string>
				{
					"-- InfluxDB table " + IXDatabase.Quote(table) + ". InfluxDB has no CREATE TABLE: a table takes its columns from the data written to it.",
				};
				// Groups are written in the fixed order tags, fields, time; any other kind is
				// dropped, and an empty group produces no line.
				foreach (var (kind, label) in new[] { ("tag", "Tags"), ("field", "Fields"), ("time", "Time") })
				{
					if (kinds.TryGetValue(kind, out var columns) && columns.Count > 0)
					{
						lines.Add("-- " + label + ": " + string.Join(", ", columns));
					}
				}
				text = string.Join("\n", lines);
			}

			var result = new IXQueryResult();
			// The output is always one create_statement column holding one row.
			result.SetColumns(new[] { ("create_statement", "Utf8") }, q.GuessTableName());
			result.Rows = result.MakeRows(new List<List<string?>> { new List<string?> { text } });
			result.Status = 0;
			return result;
		}
	}
}
