using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Drivers.SQL.Base {
	/// <summary>
	/// A named custom type; Define holds its member values and starts empty.
	/// </summary>
	public class DatabaseType {
		public string? Type { get; set; }
		public string Schema { get; set; }
		public string Table { get; set; }
		public string Name { get;set; }
		public int Oid { get; set; }
		public List<string> Define { get; set; }

		/// <summary>
		/// Type defaults to the name and Table to empty for a type found by oid.
		/// </summary>
		public DatabaseType(string schema, string name, int oid) {
			this.Schema = schema;
			this.Table = string.Empty;
			this.Name = name;
			this.Oid = oid;
			this.Type = name;
			Define = new List<string>();
		}

		/// <summary>
		/// A type bound to a table is always recorded as ENUM with oid 0.
		/// </summary>
		public DatabaseType(string schema, string name, string table) {
			this.Schema = schema;
			this.Table = table;
			this.Name = name;
			this.Oid = 0;
			this.Type = "ENUM";
			Define = new List<string>();
		}
	}

	public static class DatabaseTypeExtensions {
		/// <summary>
		/// Two nulls are equal; otherwise the name and the Define entries, in order, are compared.
		/// A null side counts as empty name and no entries.
		/// </summary>
		public static bool Compare(this DatabaseType lhs, DatabaseType rhs) {
			if( lhs == null && rhs == null ) {
				return true;
			}
			if(  (lhs?.Name ?? "") != (rhs?.Name ?? "") || !(lhs?.Define ?? new List<string>()).SequenceEqual(rhs?.Define ?? new List<string>()) ) {
				return false;
			}
			return true;
		}
	}
}
