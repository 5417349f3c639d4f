/*
 * Converts MariaDB client-library results into the app's row and column objects. Status is 0 when
 * the handle's error number is 0 and 1 otherwise, and Message holds the handle's error text. The
 * handle-only constructor drains every result set and keeps only the last. The partial constructor
 * reads at most size rows and leaves the rest in the native result, where AppendCompactRows can
 * continue fetching. Cells are decoded per column: geometry becomes WKT, BIT becomes a bit string,
 * and other bytes become text when they are valid UTF-8, or hex when they are not.
 */
using System;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.MariaDB
{
	internal class MAQueryResult : QueryResultInterface
	{
		/// <summary>
		/// Set only by the partial constructor when compact rows are requested and there are
		/// columns. The two arrays below are scratch buffers reused for every fetched row.
		/// </summary>
		private readonly CompactRowBuilder CompactRows;
		private readonly IntPtr[] CompactValues;
		private readonly int[] CompactLengths;

		#region Query Result
		public int Status { get; set; }
		public int RecordsAffected { get; set; }
		public string Message { get; set; }
		public System.Collections.Generic.List<RowInterface> Rows { get; set; }
		public System.Collections.Generic.List<ColumnInterface> Columns { get; }
		public long StartTime { get; set; }
		public long EndTime { get; set; }
		/// <summary>
		/// Strictly more than 1000 ms switches to seconds: 1500 gives "1.5 s", while 1000 gives
		/// "1000 ms". The seconds value is formatted with the current culture.
		/// </summary>
		public string EstimateTime()
		{
			var milisec = this.EndTime - this.StartTime;
			if (milisec > 1000)
			{
				return System.String.Format("{0} s", milisec / 1000.00);
			}
			return milisec.ToString() + " ms";
		}

		public MAQueryResult()
		{
			this.Status = 0;
			this.Message = "";
			this.RecordsAffected = 0;
			this.Rows = new System.Collections.Generic.List<RowInterface>();
			this.Columns = new System.Collections.Generic.List<ColumnInterface>();
		}

		public MAQueryResult(IntPtr mysql)
		{
			// Status and message are read before results are stored, capturing the error state of
			// the statement's execution.
			this.Status = GetStatus(mysql);
			this.Message = GetMessage(mysql);
			this.RecordsAffected = 0;
			var res = MADatabase.mysql_store_result(mysql);
			// While another result set follows, the previous one is freed and the next stored. For
			// "SELECT 1; SELECT 2" only the second set's rows are kept.
			while (MADatabase.mysql_next_result(mysql) == 0)
			{
				MADatabase.mysql_free_result(res);
				res = MADatabase.mysql_store_result(mysql);
			}

			// Re-read after draining, so an error raised by a later statement replaces an initial
			// success.
			if (this.Status == 0)
			{
				this.Status = MAQueryResult.GetStatus(mysql);
				this.Message = MAQueryResult.GetMessage(mysql);
			}

			this.Columns = MAQueryResult.GetColumns(res);

			var ColumnDict = new System.Collections.Generic.Dictionary<int, ColumnInterface>();
			foreach (ColumnInterface col in this.Columns)
			{
				ColumnDict[col.Index] = col;
			}
			// This GetRows overload frees res once it has read every row.
			this.Rows = GetRows(res, ColumnDict);
		}

		/// <summary>
		/// The caller supplies res; the non-sized GetRows frees it after reading all rows.
		/// </summary>
		public MAQueryResult(IntPtr mysql, IntPtr res)
		{
			this.Status = GetStatus(mysql);
			this.Message = GetMessage(mysql);
			this.RecordsAffected = 0;
			this.Columns = MAQueryResult.GetColumns(res);
			var ColumnDict = new System.Collections.Generic.Dictionary<int, ColumnInterface>();
			foreach (ColumnInterface col in this.Columns)
			{
				ColumnDict[col.Index] = col;
			}

			this.Rows = MAQueryResult.GetRows(res, ColumnDict);
		}

		/// <summary>
		/// Creates a partial MariaDB result.
		/// </summary>
		/// <param name="mysql"></param>
		/// <param name="res"></param>
		public MAQueryResult(IntPtr mysql, IntPtr res, int size, QueryParams query)
		{
			// Builds the first page of a result that stays open: res is not freed here, so further
			// rows can be fetched later.
			this.RecordsAffected = MADatabase.mysql_affected_rows(mysql);
			var cols = MAQueryResult.GetColumns(res);
			this.Columns = cols;
			var columns = new System.Collections.Generic.Dictionary<int, ColumnInterface>();
			foreach (var col in cols)
			{
				columns[col.Index] = col;
			}
			if (query.UseCompactRows && cols.Count > 0)
			{
				CompactRows = new CompactRowBuilder(cols);
				CompactValues = new IntPtr[cols.Count];
				CompactLengths = new int[cols.Count];
				// Capacity is at least 1 even when size is 0.
				this.Rows = new System.Collections.Generic.List<RowInterface>(Math.Max(1, size));
				this.AppendCompactRows(res, this.Rows, size);
			}
			else
			{
				this.Rows = MAQueryResult.GetRows(res, columns, size);
			}
			// Message and status are read after the rows are fetched, so they reflect the handle's
			// state after fetching.
			this.Message = MAQueryResult.GetMessage(mysql);
			this.Status = MAQueryResult.GetStatus(mysql);

		}

		internal bool UsesCompactRows => CompactRows != null;

		/// <summary>
		/// Fetches up to maxRows more rows from res into destination and returns how many were
		/// added. It returns 0 when res is null or this result was not built in compact mode.
		/// </summary>
		internal int AppendCompactRows(IntPtr res, System.Collections.Generic.List<RowInterface> destination, int maxRows)
		{
			if (res == IntPtr.Zero || CompactRows == null || CompactValues == null || CompactLengths == null)
				return 0;

			var fetched = 0;
			while (fetched < maxRows)
			{
				var ptr = MADatabase.mysql_fetch_row(res);
				if (ptr == IntPtr.Zero)
					break;

				// Copies one pointer per column out of the native row array; a null pointer marks
				// an SQL NULL cell.
				System.Runtime.InteropServices.Marshal.Copy(ptr, CompactValues, 0, CompactValues.Length);
				MySQLNativeLengths.Copy(MADatabase.mysql_fetch_lengths(res), CompactLengths);
				destination.Add(CompactMySqlRowWriter.AddRow(
					CompactValues,
					CompactLengths,
					Columns,
					CompactRows,
					null));
				fetched++;
			}

			return fetched;
		}

		#endregion

		public static int GetStatus(IntPtr mysql)
		{

			if (MADatabase.mysql_errno(mysql) == 0)
			{
				return 0;
			}
			return 1;
		}

		public static string GetMessage(IntPtr mysql)
		{
			return DatabaseUtils.StringFromNativeUtf8(MADatabase.mysql_error(mysql)) ?? "";
		}

		/// <summary>
		/// mysql_fetch_field advances the result's field cursor on each call, so the loop's order
		/// gives each column its index i. Null native strings become "".
		/// </summary>
		private static System.Collections.Generic.List<ColumnInterface> GetColumns(IntPtr res)
		{
			var Columns = new System.Collections.Generic.List<ColumnInterface>();
			if (res == IntPtr.Zero)
			{
				return Columns;
			}

			var num_fields = MADatabase.mysql_num_fields(res);
			for (var i = 0; i < num_fields; i++)
			{
				var Field = MADatabase.mysql_fetch_field(res);
				string Table = DatabaseUtils.StringFromNativeUtf8(Field.org_table) ?? "";
				string Database = DatabaseUtils.StringFromNativeUtf8(Field.db) ?? "";
				string Name = DatabaseUtils.StringFromNativeUtf8(Field.name);
				if (Name == null)
				{
					Name = "";
				}
				string OriginalName = DatabaseUtils.StringFromNativeUtf8(Field.org_name) ?? "";
				var Encoding = (int)Field.charsetnr;
				var Length = (int)Field.length.Value;
				var FieldType = (int)Field.type;

				var Col = new ColumnData(Name, i, Encoding, FieldType, Length, DataTypeHelper.MATypeStr(Field.type), OriginalName, "", Database, Table);
				Columns.Add(Col);
			}
			return Columns;
		}

		public static System.Collections.Generic.List<RowInterface> GetRows(IntPtr res, System.Collections.Generic.Dictionary<int, ColumnInterface> columns)
		{
			var Rows = new System.Collections.Generic.List<RowInterface>();
			if (res == IntPtr.Zero)
			{
				return Rows;
			}

			// Column keys are the indices from GetColumns, 0 to n-1, so they index straight into
			// rowValues and lengths.
			var row = MADatabase.mysql_fetch_row(res);
			var rowValues = new IntPtr[columns.Count];
			var lengths = new int[columns.Count];
			var index = 0;
			while (row != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.Copy(row, rowValues, 0, rowValues.Length);
				MySQLNativeLengths.Copy(MADatabase.mysql_fetch_lengths(res), lengths);
				index += 1;
				var rdata = new System.Collections.Generic.Dictionary<int, FieldDataInterface>();
				foreach (var keyValue in columns)
				{
					var fd = new FieldData();
					var strData = rowValues[keyValue.Key];
					var length = lengths[keyValue.Key];
					// A null cell pointer leaves the FieldData at its defaults, which is how SQL
					// NULL is represented.
					if (strData != IntPtr.Zero)
					{
						// Geometry keeps the raw bytes in Binary and shows the decoded WKT as
						// Data.
						if (keyValue.Value.IsGeometry())
						{
							var binData = new byte[length];
							System.Runtime.InteropServices.Marshal.Copy(strData, binData, 0, length);
							var geo = new GeometryData(strData, length, GeometryData.GeoDecoder.MySQL);
							fd.Data = geo.WktString();
							fd.IsHex = false;
							fd.Binary = binData;
						}
						else if (keyValue.Value.Type == DataType.MS_BIT)
						{
							var binData = new byte[length];
							System.Runtime.InteropServices.Marshal.Copy(strData, binData, 0, length);
							var geo = new GeometryData(strData, length, GeometryData.GeoDecoder.MySQL);
							fd.Data = geo.BitString(keyValue.Value.Size);
							fd.IsHex = false;
							fd.Binary = binData;
						}
						else
						{
							var binData = new byte[length];
							System.Runtime.InteropServices.Marshal.Copy(strData, binData, 0, length);
							try
							{
								// The strict encoder throws on invalid UTF-8, so GetCharCount
								// serves as a validity check. Bytes such as a lone 0xFF fall
								// through to hex with IsHex set.
								var e = new System.Text.UTF8Encoding(false, true);
								e.GetCharCount(binData);
								fd.Data = DatabaseUtils.StringFromNativeUtf8(strData, length);
								fd.IsHex = false;
							}
							catch
							{
								fd.Data = DatabaseUtils.IntPtrToHexString(strData, length);
								fd.IsHex = true;
							}
						}
					}
					rdata[keyValue.Key] = fd;
				}

				RowInterface r = new RowData(rdata, columns);
				Rows.Add(r);

				row = MADatabase.mysql_fetch_row(res);
			}

			// Frees the result after the last row; callers must not use res afterwards.
			MADatabase.mysql_free_result(res);
			return Rows;
		}

		/// <summary>
		/// Reads at most size rows and does not free res. A size of 0 or less fetches nothing and
		/// returns an empty list.
		/// </summary>
		public static System.Collections.Generic.List<RowInterface> GetRows(IntPtr res, System.Collections.Generic.Dictionary<int, ColumnInterface> columns, int size)
		{
			var Rows = new System.Collections.Generic.List<RowInterface>();
			if (res == IntPtr.Zero)
			{
				return Rows;
			}

			var row = size > 0 ? MADatabase.mysql_fetch_row(res) : IntPtr.Zero;
			var rowValues = new IntPtr[columns.Count];
			var lengths = new Int32[columns.Count];
			var index = 0;
			while (row != IntPtr.Zero && index < size)
			{
				System.Runtime.InteropServices.Marshal.Copy(row, rowValues, 0, rowValues.Length);
				MySQLNativeLengths.Copy(MADatabase.mysql_fetch_lengths(res), lengths);
				index += 1;
				var rdata = new System.Collections.Generic.Dictionary<int, FieldDataInterface>();
				foreach (var keyValue in columns)
				{
					var fd = new FieldData();
					var strData = rowValues[keyValue.Key];
					var length = lengths[keyValue.Key];
					if (strData != IntPtr.Zero)
					{
						if (keyValue.Value.IsGeometry())
						{
							var binData = new byte[length];
							System.Runtime.InteropServices.Marshal.Copy(strData, binData, 0, length);
							var geo = new GeometryData(strData, length, GeometryData.GeoDecoder.MySQL);
							fd.Data = geo.WktString();
							fd.IsHex = false;
							fd.Binary = binData;
						}
						else if (keyValue.Value.Type == DataType.MS_BIT)
						{
							var binData = new byte[length];
							System.Runtime.InteropServices.Marshal.Copy(strData, binData, 0, length);
							var geo = new GeometryData(strData, length, GeometryData.GeoDecoder.MySQL);
							fd.Data = geo.BitString(keyValue.Value.Size);
							fd.IsHex = false;
							fd.Binary = binData;
						}
						else
						{
							var binData = new byte[length];
							System.Runtime.InteropServices.Marshal.Copy(strData, binData, 0, length);
							try
							{
								var e = new System.Text.UTF8Encoding(false, true);
								e.GetCharCount(binData);
								fd.Data = DatabaseUtils.StringFromNativeUtf8(strData, length);
								fd.IsHex = false;
							}
							catch
							{
								fd.Data = DatabaseUtils.IntPtrToHexString(strData, length);
								fd.IsHex = true;
							}
						}
					}
					rdata[keyValue.Key] = fd;
				}

				RowInterface r = new RowData(rdata, columns);
				Rows.Add(r);

				// The next row is fetched only when another is still wanted, so no row is taken
				// from the result that this call would not keep, leaving it for a later fetch.
				if (index < size)
				{
					row = MADatabase.mysql_fetch_row(res);
				}
			}

			return Rows;
		}

	}
}
