/*
 * Adapts an Amazon DynamoDB client to ConnectionInterface, answering info and ping requests
 * locally, listing tables, and scanning items described by JSON query text. Execute dispatches on
 * the query type. Item pages through ListTables, and Data and Fetch run ConvertToDictionary and
 * then BuildScanRequestFromDictionary before sending a Scan. The private helpers turn the loosely
 * typed JsonElement values from that JSON into strings, integers and AttributeValue trees. SDK
 * calls are made synchronously by blocking on their tasks, and results are packaged as
 * DNQueryResult rows and columns.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.DynamoDB
{
	/// <summary>
	/// Wraps one DynamoDB client and keeps no socket of its own, so Close does nothing and the
	/// cipher and TLS queries return fixed values.
	/// </summary>
	public class DNConnection:ConnectionInterface
	{
		public AmazonDynamoDBClient? Client { get; set; }
		public bool IsBusy { get; set; }
        public Dictionary<string, string> AllTypes { get; set; } = new Dictionary<string, string>();
		private string Notice { get; set; } = "";
		/// <summary>
		/// Read by ErrorString; an empty or whitespace value is reported as an unknown DynamoDB
		/// error.
		/// </summary>
		public string LastError = "";
		public DNConnection(AmazonDynamoDBClient client)
		{
			Client = client;
			IsBusy = false;
		}

		public void Close()
		{
		}

		public string ErrorString()
		{
			// The client check runs first, so a missing client reports the handle message even
			// when LastError holds text.
			if (Client == null) { return "Invalid PostgreSQL connection handle."; }
			if (string.IsNullOrWhiteSpace(LastError)) { return "Unknown DynamoDB error."; }
			return LastError;
		}

		public string? SSLCipher()
		{
			return null;
		}
		public string TLSVersion()
		{
			return "TLS";
		}

		public string Escape(string value)
		{
			// Doubles each backtick, e.g. a`b becomes a``b; every other character passes through
			// unchanged.
			return value.Replace("`", "``");
		}

		public QueryResultInterface Execute(QueryParams q)
		{
			AppDelegate.Logger($"{q.Type}: {q.Raw}");
			// Unix milliseconds; only the Info case copies this start time into the result.
			var startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

			var result = new DNQueryResult(this, q);
			// With no client, no case runs and the result is returned exactly as DNQueryResult
			// constructed it.
			if (Client != null)
            {
				switch (q.Type)
                {
					case QueryType.Info:
						result.StartTime = startTime;
						result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
						result.Columns = DNQueryResult.GetColumns(new List<string> { "version" }, q.GuessTableName());

						// GetRows looks columns up by their Index, so the column list is re-keyed
						// into a dictionary first.
						var ddColumn = new Dictionary<int, ColumnInterface>();
						foreach (var column in result.Columns)
						{
							ddColumn[column.Index] = column;
						}
						result.Rows = DNQueryResult.GetRows(new List<List<string>> { new List<string> { "DynamoDB" } }, ddColumn, q.UseCompactRows);
						result.Message = "Ok";
						result.Status = StatusType.Valid.RawValue;
						break;
                    case QueryType.Ping:
						result.Message = "Ok";
						result.Status = StatusType.Valid.RawValue;
						break;
					case QueryType.Item:
						try
						{
							// List all tables
							var tableNames = new List<string>();
							string? lastTableName = null;
							var isError = false;
							// ListTables answers in pages: each response's LastEvaluatedTableName
							// becomes the next request's ExclusiveStartTableName, and the loop
							// ends when it comes back null or empty. E.g. a page ending at
							// "orders" makes the next request start after "orders".
							do
							{
								var listTablesRequest = new ListTablesRequest();
								if (!string.IsNullOrEmpty(lastTableName))
								{
									listTablesRequest.ExclusiveStartTableName = lastTableName;
								}

								var response = Client.ListTablesAsync(listTablesRequest).GetAwaiter().GetResult();
								if (response.HttpStatusCode != HttpStatusCode.OK)
								{
									result.Message = "Unknown error";
									result.Status = StatusType.Invalid.RawValue;
									isError = true;
									// This break leaves the do-while, and isError stops the table
									// names gathered so far from being reported as a valid result.
									break;
								}

								if (response.TableNames != null && response.TableNames.Count > 0)
								{
									tableNames.AddRange(response.TableNames);
								}
								lastTableName = response.LastEvaluatedTableName;
							} while (!string.IsNullOrEmpty(lastTableName));

							if (!isError)
							{
								result.Message = "Ok";
								result.Status = StatusType.Valid.RawValue;
								result.Columns = DNQueryResult.GetColumns(new List<string> { "name" }, q.GuessTableName());
								var tableColumn = new Dictionary<int, ColumnInterface>();
								foreach (var column in result.Columns)
								{
									tableColumn[column.Index] = column;
								}
								var listQueryResult = new List<List<string>>(tableNames.Count);
								foreach (var tableName in tableNames)
								{
									listQueryResult.Add(new List<string> { tableName });
								}
								
								result.Rows = DNQueryResult.GetRows(listQueryResult, tableColumn, q.UseCompactRows);
							}
						}
						catch (Exception exc)
						{
							// Exceptions rethrown by the blocking GetResult become an Invalid
							// result instead of propagating to the caller.
							result.Message = exc.Message ?? "Unknown error";
							result.Status = StatusType.Invalid.RawValue;
						}
						break;
                    case QueryType.Data:
					case QueryType.Fetch:
						// Parsing sits outside the try because ConvertToDictionary catches its own
						// errors and falls back to a Limit-only dictionary.
						var dict = ConvertToDictionary(q.Raw);
						try
						{
							var scanRequest = BuildScanRequestFromDictionary(dict);
							// One Scan request is sent, and rows come only from this response's
							// Items; a null Items list is replaced by an empty one.
							var response = Client.ScanAsync(scanRequest).GetAwaiter().GetResult();
							var rows = DNQueryResult.GetRows(response.Items ?? new(), q);
							result.Rows = rows.Item1;
							result.Columns = rows.Item2;
							result.Message = "Ok";
							result.Status = StatusType.Valid.RawValue;
						}
						catch (Exception exc)
						{
							result.Message = exc.Message ?? "Unknown error";
							result.Status = StatusType.Invalid.RawValue;
						}
						break;
					default:
						// Any other query type succeeds without contacting DynamoDB.
						result.Message = "Ok";
						result.Status = StatusType.Valid.RawValue;
						break;
				}
            }
			return result;
		}
		public void Execute(QueryParams q, ResultDelegate cb)
		{
			var result = Execute(q);
			// The callback always receives true; success or failure is carried in the result's
			// Status.
			cb.Invoke(true,result);
		}
		public bool ChangeEncoding(string encoding)
		{
			return true;
		}
		private Dictionary<string, object> ConvertToDictionary(string text)
        {
            try
            {
				// Deserializing into object values leaves every value as a JsonElement, which the
				// helpers below unwrap. The JSON text null yields a null dictionary and falls
				// through to the default.
				var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(text);
				if (dict != null) { return dict; }
            }
            catch (Exception exc)
            {
				AppDelegate.Logger(exc.Message);
			}
			// This fallback has no TableName, so the ScanRequest built from it carries only Limit
			// 300.
			return new Dictionary<string, object>
			{
				{ "Limit", 300 }
			};
        }

		// Convert JSON-ish objects (JsonElement, string, numbers, bools, nested dict/list) into CLR types
		private string ToStringFlexible(object? v)
		{
			if (v == null) { return string.Empty; }
			if (v is JsonElement je)
			{
				// JSON strings lose their quotes; other kinds return raw JSON text, e.g. the
				// number 5 gives "5" and an object gives its JSON text.
				return je.ValueKind == JsonValueKind.String ? je.GetString() ?? string.Empty : je.ToString();
			}
			return v.ToString() ?? string.Empty;
		}

		/// <summary>
		/// Coerces a value to int, returning 0 whenever any conversion step throws.
		/// </summary>
		private int ToInt32Flexible(object? v)
		{
			try
			{
				switch (v)
				{
					case int i: return i;
					// The checked cast throws OverflowException outside the int range, and the
					// catch below turns that into 0.
					case long l: return checked((int)l);
					case double d: return (int)d;
					case decimal m: return (int)m;
					case string s when int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var si): return si;
					case JsonElement je:
						if (je.ValueKind == JsonValueKind.Number) {
							// Traces: 7 returns 7; 2.5 fails both TryGet calls and the cast
							// truncates it to 2; 5000000000 passes TryGetInt64 but overflows the
							// checked cast, giving 0.
							if (je.TryGetInt32(out var ji)) { return ji; }
						if (je.TryGetInt64(out var jl)) { return checked((int)jl); }
						    return (int)je.GetDouble();
						}
					if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var js)) { return js; }
						break;
				}
				// Everything else, including null (which becomes an empty string) and non-numeric
				// text, goes through Convert.ToInt32, whose FormatException also yields 0.
				return Convert.ToInt32(ToStringFlexible(v), CultureInfo.InvariantCulture);
			}
			catch { return 0; }
		}

		private Dictionary<string, string> ToStringDict(object? v)
		{
			var res = new Dictionary<string, string>();
			// Only a CLR dictionary or a JSON object is read, and each value is flattened to text;
			// any other input gives an empty dictionary.
			if (v is Dictionary<string, object> d)
			{
				foreach (var kv in d)
				{
					res[kv.Key] = ToStringFlexible(kv.Value);
				}
			}
			else if (v is JsonElement je && je.ValueKind == JsonValueKind.Object)
			{
				foreach (var p in je.EnumerateObject())
				{
					res[p.Name] = ToStringFlexible(p.Value);
				}
			}
			return res;
		}

		/// <summary>
		/// Accepts the same two shapes as ToStringDict, but converts each value with ToAttrValue,
		/// which recurses into nested objects.
		/// </summary>
		private Dictionary<string, AttributeValue> ToAttrValueDict(object? v)
		{
			var res = new Dictionary<string, AttributeValue>();
			if (v is Dictionary<string, object> d)
			{
				foreach (var kv in d)
				{
					res[kv.Key] = ToAttrValue(kv.Value);
				}
			}
			else if (v is JsonElement je && je.ValueKind == JsonValueKind.Object)
			{
				foreach (var p in je.EnumerateObject())
				{
					res[p.Name] = ToAttrValue(p.Value);
				}
			}
			return res;
		}

		/// <summary>
		/// Also accepts DynamoDB typed notation. E.g. {":a":{"N":"5"},":b":"x"}: the generic pass
		/// makes :a a map M holding N as string "5", then the loop replaces :a with number N "5",
		/// while :b stays string S "x".
		/// </summary>
		private Dictionary<string, AttributeValue> ToScanFilterValues(object? value)
		{
			var result = ToAttrValueDict(value);
			if (value is not JsonElement json || json.ValueKind != JsonValueKind.Object)
			{
				return result;
			}

			foreach (var property in json.EnumerateObject())
			{
				if (property.Value.ValueKind != JsonValueKind.Object)
					continue;
				// Only an object with exactly one property named by a type descriptor counts;
				// {"N":"5","S":"x"} keeps its generic map form.
				if (property.Value.EnumerateObject().Count() != 1)
					continue;
				if (!TypedValueKeys.Contains(property.Value.EnumerateObject().First().Name))
					continue;

				result[property.Name] = ToTypedAttrValue(property.Value);
			}

			return result;
		}

        /// <summary>
        /// Type descriptor names that ToScanFilterValues accepts as the single key of a typed
        /// value.
        /// </summary>
        private static readonly string[] TypedValueKeys = new[]
{
    "S", "N", "B", "BOOL", "NULL", "SS", "NS", "BS", "L", "M"
};
        /// <summary>
        /// S, N, SS and NS read JSON strings, B and BS decode base64, L recurses per element, and
        /// any other name, "M" included, builds a map by recursing per property. A kind mismatch
        /// such as {"N":5} makes GetString throw InvalidOperationException.
        /// </summary>
        private static AttributeValue ToTypedAttrValue(JsonElement typed)
		{
			var entry = typed.EnumerateObject().First();
			var value = entry.Value;

			return entry.Name switch
			{
				"S" => new AttributeValue { S = value.GetString() },
				"N" => new AttributeValue { N = value.GetString() },
				"B" => new AttributeValue
				{
					B = new MemoryStream(value.GetBytesFromBase64())
				},
				"BOOL" => new AttributeValue { BOOL = value.GetBoolean() },
				"NULL" => new AttributeValue { NULL = value.GetBoolean() },

				"SS" => new AttributeValue
				{
					SS = value.EnumerateArray().Select(e => e.GetString()).ToList()
				},
				"NS" => new AttributeValue
				{
					NS = value.EnumerateArray().Select(e => e.GetString()).ToList()
				},
				"BS" => new AttributeValue
				{
					BS = value.EnumerateArray()
						.Select(e => new MemoryStream(e.GetBytesFromBase64()))
						.ToList()
				},

				"L" => new AttributeValue
				{
					L = value.EnumerateArray()
						.Select(ToTypedAttrValue)
						.ToList()
				},

				_ => new AttributeValue
				{
					M = value.EnumerateObject()
						.ToDictionary(
							e => e.Name,
							e => ToTypedAttrValue(e.Value)
						)
				},
			};
		}


        private AttributeValue ToAttrValue(object? v)
        {
            try
            {
				switch (v)
				{
					case null:
						return new AttributeValue { NULL = true };
					case string s:
						return new AttributeValue { S = s };
					case bool b:
						return new AttributeValue { BOOL = b };
					case int i:
						return new AttributeValue { N = i.ToString(CultureInfo.InvariantCulture) };
					case long l:
						return new AttributeValue { N = l.ToString(CultureInfo.InvariantCulture) };
					case double d:
						return new AttributeValue { N = d.ToString(CultureInfo.InvariantCulture) };
					// Placed after the string case, and CLR string sequences are matched here
					// before the JsonElement cases.
					case IEnumerable<string> ss:
						return new AttributeValue { SS = ss.ToList() };
					case JsonElement je:
						switch (je.ValueKind)
						{
							case JsonValueKind.String:
								return new AttributeValue { S = je.GetString() };
							case JsonValueKind.True:
							case JsonValueKind.False:
								return new AttributeValue { BOOL = je.GetBoolean() };
							case JsonValueKind.Number:
								// Integers keep their exact digits; other numbers use double text,
								// e.g. 2.5 becomes N "2.5".
								if (je.TryGetInt64(out var jl)) { return new AttributeValue { N = jl.ToString(CultureInfo.InvariantCulture) }; }
								return new AttributeValue { N = je.GetDouble().ToString(CultureInfo.InvariantCulture) };
							case JsonValueKind.Array:
								// Every JSON array becomes a string set with each element
								// stringified, e.g. [1,"a"] gives SS ["1","a"].
								var arr = je.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? (e.GetString() ?? string.Empty) : e.ToString()).ToList();
								return new AttributeValue { SS = arr };
							case JsonValueKind.Object:
								var dict = new Dictionary<string, AttributeValue>();
								foreach (var p in je.EnumerateObject()) {
									dict[p.Name] = ToAttrValue(p.Value);
								}
								return new AttributeValue { M = dict };
							case JsonValueKind.Null:
							case JsonValueKind.Undefined:
								return new AttributeValue { NULL = true };
						}
						break;
				}
			}
			catch { }
			// Fallback
			return new AttributeValue { S = v?.ToString() ?? string.Empty };
        }

		/// <summary>
		/// Builds a QueryRequest the same way the scan builder does, ignoring unknown keys; its
		/// ExpressionAttributeValues use the generic conversion, so typed notation becomes nested
		/// maps.
		/// </summary>
		private QueryRequest BuildQueryRequestFromDictionary(Dictionary<string, object> dict)
		{
			var qr = new QueryRequest();
			foreach (var kv in dict)
			{
				var key = kv.Key;
				var value = kv.Value;
				switch (key)
				{
					case "TableName": qr.TableName = ToStringFlexible(value); break;
					case "Limit": qr.Limit = ToInt32Flexible(value); break;
					case "IndexName": qr.IndexName = ToStringFlexible(value); break;
					case "KeyConditionExpression": qr.KeyConditionExpression = ToStringFlexible(value); break;
					case "FilterExpression": qr.FilterExpression = ToStringFlexible(value); break;
					case "ProjectionExpression": qr.ProjectionExpression = ToStringFlexible(value); break;
					case "ScanIndexForward":
						// JSON booleans are used directly; anything else is parsed as text, so
						// "true" in any case gives true and everything else, "yes" included, gives
						// false.
						if (value is JsonElement jeB && (jeB.ValueKind == JsonValueKind.True || jeB.ValueKind == JsonValueKind.False)) { qr.ScanIndexForward = jeB.GetBoolean(); }
						else { qr.ScanIndexForward = bool.TryParse(ToStringFlexible(value), out var b) && b; }
						break;
					case "ExclusiveStartKey": qr.ExclusiveStartKey = ToAttrValueDict(value); break;
					case "ExpressionAttributeNames": qr.ExpressionAttributeNames = ToStringDict(value); break;
					case "ExpressionAttributeValues": qr.ExpressionAttributeValues = ToAttrValueDict(value); break;
				}
			}
			return qr;
		}

        /// <summary>
        /// Maps recognised top-level keys onto a ScanRequest and ignores the rest, e.g.
        /// {"TableName":"users","Limit":"25"} gives table users with Limit 25.
        /// </summary>
        public ScanRequest BuildScanRequestFromDictionary(Dictionary<string, object> dict)
        {
            var sr = new ScanRequest();
            foreach (var kv in dict)
            {
                var key = kv.Key;
                var value = kv.Value;
                switch (key)
                {
                    case "TableName": sr.TableName = ToStringFlexible(value); break;
                    case "Limit": sr.Limit = ToInt32Flexible(value); break;
                    case "IndexName": sr.IndexName = ToStringFlexible(value); break;
                    case "ProjectionExpression": sr.ProjectionExpression = ToStringFlexible(value); break;
                    case "FilterExpression": sr.FilterExpression = ToStringFlexible(value); break;
                    case "ExclusiveStartKey": sr.ExclusiveStartKey = ToAttrValueDict(value); break;
                    case "ExpressionAttributeNames": sr.ExpressionAttributeNames = ToStringDict(value); break;
                    case "ExpressionAttributeValues": sr.ExpressionAttributeValues = ToScanFilterValues(value); break;
                }
            }
            return sr;
        }

        /// <summary>
        /// True when KeyConditionExpression is present whatever its value, or when KeyConditions is
        /// a non-empty Condition dictionary or any JSON object, even an empty one.
        /// </summary>
        private bool HasKeyCondition(Dictionary<string, object>? parameters)
        {
            if (parameters == null) { return false; }
            if (parameters.ContainsKey("KeyConditionExpression")) { return true; }
            if (parameters.TryGetValue("KeyConditions", out var keyConditionObj))
            {
                if (keyConditionObj is Dictionary<string, Condition> dict && dict.Count > 0) { return true; }
            }
            if (parameters.TryGetValue("KeyConditions", out var keyMap) && keyMap is JsonElement je && je.ValueKind == JsonValueKind.Object) { return true; }
            return false;
        }
	}
}
