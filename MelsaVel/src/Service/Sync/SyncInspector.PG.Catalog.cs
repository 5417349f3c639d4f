/*
 * Reads PostgreSQL system catalogs through the shared session to describe the source database's
 * user objects. Catalog loads relations and inheritance into lookup maps, and Size sums table
 * sizes, falling back to catalog page counts when the locked query fails. The remaining methods
 * return schemas, types and functions, or per-table sets of columns, indexes, triggers, policies,
 * statistics and publications. Methods taking oid lists put them into a single ANY(...) filter
 * built by OidArray, and most return early on an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync;

internal sealed partial class SyncInspector {
		private sealed partial class PGReader {
			public PGCatalog Catalog() {
				var catalog = new PGCatalog();
				// For each relation, weight is 1 plus its index count plus 2 if it has a TOAST
				// table, so a table with two indexes and TOAST gets 5. Owner is filled only for
				// sequences: the table they depend on through an auto or internal dependency, as
				// with OWNED BY or identity columns.
				var relations = "SELECT c.oid::text AS oid, n.nspname AS schema, c.relname AS name, c.relnamespace::text AS nsp,\r\n  c.relkind::text AS kind,\r\n  (1 + (SELECT count(*) FROM pg_index i WHERE i.indrelid = c.oid)\r\n    + CASE WHEN c.reltoastrelid <> 0 THEN 2 ELSE 0 END)::text AS weight,\r\n  (SELECT d.refobjid::text FROM pg_depend d WHERE c.relkind = 'S' AND d.classid = 'pg_class'::regclass\r\n    AND d.objid = c.oid AND d.refclassid = 'pg_class'::regclass AND d.deptype IN ('a', 'i') LIMIT 1) AS owner\r\nFROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace\r\nWHERE c.relkind IN ('r', 'p', 'f', 'v', 'm', 'S') AND " + UserSchema("n") + "\r\n  AND " + NotInExtension("pg_class", "c.oid");
				foreach (var row in session.Rows(relations)) {
					var owner = SyncSession.Value(row, "owner");
					// An unparsable weight defaults to 1, and an empty owner value is stored as
					// null so that only sequences carry an owner.
					var relation = new PGRelation(SyncSession.Value(row, "oid"), new SyncObjectName(SyncSession.Value(row, "schema"), SyncSession.Value(row, "name")), SyncSession.Value(row, "nsp"), SyncSession.Value(row, "kind"), ParseInt(SyncSession.Value(row, "weight")) ?? 1, owner.Length == 0 ? null : owner);
					catalog.Relations.Add(relation);
					// Later rows with the same oid or qualified name overwrite earlier ones in
					// these maps, while Relations keeps every row.
					catalog.ByOid[relation.Oid] = relation;
					catalog.ByName[relation.Name] = relation;
				}
				// Only plain, partitioned and foreign tables are read as children, so index
				// inheritance links are left out.
				var inherits = "SELECT h.inhrelid::text AS child, h.inhparent::text AS parent\r\nFROM pg_inherits h JOIN pg_class c ON c.oid = h.inhrelid\r\nWHERE c.relkind IN ('r', 'p', 'f')";
				foreach (var row in session.Rows(inherits)) {
					var child = SyncSession.Value(row, "child");
					Append(catalog.Children, SyncSession.Value(row, "parent"), child);
					// IsChild lets callers tell inherited tables and partitions from top-level
					// ones without scanning Children.
					catalog.IsChild.Add(child);
				}
				// The keys are copied first because the loop writes back into the same dictionary.
				// Children are ordered by oid text with an ordinal comparison for a stable order,
				// so "100" sorts before "99".
				foreach (var parent in catalog.Children.Keys.ToList()) { catalog.Children[parent] = catalog.Children[parent].OrderBy(oid => oid, StringComparer.Ordinal).ToList(); }
				return catalog;
			}

			public long Size(List<string> oids, bool largeObjects, SyncVersion version) {
				// With no tables and no large objects there is nothing to measure, and the result
				// is 0 without a query.
				if (oids.Count == 0 && !largeObjects) { return 0; }
				var oidArray = OidArray(oids);
				var largeObject = largeObjects ? "pg_table_size('pg_catalog.pg_largeobject')" : "0";
				// Only oids of plain tables are counted, so views or partitioned parents in the
				// list add nothing. pg_table_size includes TOAST but not indexes, and COALESCE
				// turns "no matching rows" into 0.
				var query = "SELECT (COALESCE((SELECT sum(pg_table_size(c.oid)) FROM pg_class c WHERE c.oid = ANY(" + oidArray + ") AND c.relkind = 'r'), 0)\r\n  + " + largeObject + ")::text AS size";
				// Servers older than 9.3 have no lock_timeout, so the query runs directly and may
				// wait on locks.
				if (version < new SyncVersion(9, 3)) { return session.Rows(query).Select(row => SyncSession.Integer(row, "size")).FirstOrDefault(); }
				// SET LOCAL only lasts inside a transaction, so the timeout is scoped to this
				// block and reset by COMMIT or ROLLBACK.
				session.Run("BEGIN");
				try {
					// If a table is locked, pg_table_size waits at most five seconds. The
					// resulting error, like any other error here, rolls back and falls through to
					// the estimate below.
					session.Run("SET LOCAL lock_timeout = '5s'");
					var size = session.Rows(query).Select(row => SyncSession.Integer(row, "size")).FirstOrDefault();
					session.Run("COMMIT");
					return size;
				} catch (Exception) { RunIgnoringErrors(session, "ROLLBACK"); }
				// Fallback estimate: pages of the melsavel pages of its TOAST table, as recorded
				// at the last vacuum or analyze, so it needs no lock but can be stale.
				var stored = "(c.relpages::bigint + COALESCE((SELECT t.relpages::bigint FROM pg_class t WHERE t.oid = c.reltoastrelid), 0))";
				// Large objects are estimated the same way, from the stored page counts of
				// pg_largeobject and its TOAST table.
				var storedLargeObject = largeObjects ? "(SELECT sum(" + stored + ") FROM pg_class c WHERE c.oid = 'pg_catalog.pg_largeobject'::regclass)" : "0";
				// Pages are converted to bytes with the server's block size: 100 table pages plus
				// 20 TOAST pages at 8192 bytes gives 983040.
				var storedQuery = "SELECT ((COALESCE((SELECT sum(" + stored + ") FROM pg_class c WHERE c.oid = ANY(" + oidArray + ") AND c.relkind = 'r'), 0)\r\n  + " + storedLargeObject + ")\r\n  * current_setting('block_size')::bigint)::text AS size";
				return session.Rows(storedQuery).Select(row => SyncSession.Integer(row, "size")).FirstOrDefault();
			}

			public Dictionary<string, List<string>> DefaultSequences() {
				// Lists each table together with the sequences its column defaults depend on, as
				// with serial columns. DISTINCT removes repeats when several columns use the same
				// sequence.
				var query = "SELECT DISTINCT ad.adrelid::text AS tab, d.refobjid::text AS seq\r\nFROM pg_attrdef ad\r\nJOIN pg_depend d ON d.classid = 'pg_attrdef'::regclass AND d.objid = ad.oid\r\n  AND d.refclassid = 'pg_class'::regclass\r\nJOIN pg_class s ON s.oid = d.refobjid\r\nWHERE s.relkind = 'S'";
				var output = new Dictionary<string, List<string>>();
				foreach (var row in session.Rows(query)) { Append(output, SyncSession.Value(row, "tab"), SyncSession.Value(row, "seq")); }
				return output;
			}

			public List<(string Table, SyncObjectName Name)> PartitionedIndexes() {
				// relkind 'I' marks partitioned indexes. Each entry pairs the owning table's oid
				// with the index's qualified name.
				var query = "SELECT i.indrelid::text AS tab, n.nspname AS schema, c.relname AS name\r\nFROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_index i ON i.indexrelid = c.oid\r\nWHERE c.relkind = 'I'";
				return session.Rows(query).Select(row => (SyncSession.Value(row, "tab"), new SyncObjectName(SyncSession.Value(row, "schema"), SyncSession.Value(row, "name")))).ToList();
			}

			public List<PGObject> Schemas() {
				// Besides the shared filters, the public schema is excluded. The acl flag is true
				// only when explicit privileges have been granted.
				var query = "SELECT n.oid::text AS oid, n.nspname AS name, (n.nspacl IS NOT NULL) AS acl,\r\n  pg_get_userbyid(n.nspowner)::text AS owner\r\nFROM pg_namespace n\r\nWHERE n.nspname <> 'public' AND " + UserSchema("n") + " AND " + NotInExtension("pg_namespace", "n.oid");
				return session.Rows(query).Select(row => new PGObject(SyncSession.Value(row, "oid"), new SyncObjectName("", SyncSession.Value(row, "name")), SyncSession.IsTrue(row, "acl"), SyncSession.Value(row, "owner"), false)).ToList();
			}

			public List<PGObject> Types() {
				// Keeps base, composite, domain, enum and range types. Composite types count only
				// when standalone, not as table row types. Array types are dropped because another
				// type names them as its array, and so are types owned by an extension or an
				// internal dependency.
				var query = "SELECT t.oid::text AS oid, n.nspname AS schema, t.typname AS name, (t.typacl IS NOT NULL) AS acl,\r\n  pg_get_userbyid(t.typowner)::text AS owner\r\nFROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace\r\nWHERE " + UserSchema("n") + " AND t.typtype IN ('b', 'c', 'd', 'e', 'r')\r\n  AND (t.typrelid = 0 OR EXISTS (SELECT 1 FROM pg_class r WHERE r.oid = t.typrelid AND r.relkind = 'c'))\r\n  AND NOT EXISTS (SELECT 1 FROM pg_type a WHERE a.typarray = t.oid)\r\n  AND NOT EXISTS (SELECT 1 FROM pg_depend e WHERE e.classid = 'pg_type'::regclass AND e.objid = t.oid\r\n    AND e.deptype IN ('e', 'i'))";
				return session.Rows(query).Select(row => new PGObject(SyncSession.Value(row, "oid"), new SyncObjectName(SyncSession.Value(row, "schema"), SyncSession.Value(row, "name")), SyncSession.IsTrue(row, "acl"), SyncSession.Value(row, "owner"), false)).ToList();
			}

			public List<PGObject> Functions(bool byTypes = false) {
				// With byTypes the signature lists only argument types. Otherwise it uses the
				// identity arguments, which can also hold names and modes. Either way the name
				// reads like "f(integer, text)".
				var arguments = byTypes ? "pg_catalog.oidvectortypes(p.proargtypes)" : "pg_get_function_identity_arguments(p.oid)";
				var query = "SELECT p.oid::text AS oid, n.nspname AS schema,\r\n  p.proname || '(' || " + arguments + " || ')' AS name, (p.proacl IS NOT NULL) AS acl,\r\n  pg_get_userbyid(p.proowner)::text AS owner, p.prosecdef AS secdef\r\nFROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace\r\nWHERE " + UserSchema("n") + " AND " + NotInExtension("pg_proc", "p.oid");
				return session.Rows(query).Select(row => new PGObject(SyncSession.Value(row, "oid"), new SyncObjectName(SyncSession.Value(row, "schema"), SyncSession.Value(row, "name")), SyncSession.IsTrue(row, "acl"), SyncSession.Value(row, "owner"), SyncSession.IsTrue(row, "secdef"))).ToList();
			}

			public HashSet<string> PublicationTables() {
				// Collects every publication membership on the server as one key per publication
				// and table, as built by PGSource.PublicationKey.
				var query = "SELECT p.pubname AS pub, n.nspname AS schema, c.relname AS name\r\nFROM pg_publication_rel r JOIN pg_publication p ON p.oid = r.prpubid\r\nJOIN pg_class c ON c.oid = r.prrelid JOIN pg_namespace n ON n.oid = c.relnamespace";
				return new HashSet<string>(session.Rows(query).Select(row => PGSource.PublicationKey(SyncSession.Value(row, "pub"), new SyncObjectName(SyncSession.Value(row, "schema"), SyncSession.Value(row, "name")))));
			}

			public Dictionary<string, HashSet<string>> Publications(List<string> tables) {
				if (tables.Count == 0) { return new Dictionary<string, HashSet<string>>(); }
				// Maps each requested table oid to the set of publications that include it. Tables
				// in none are absent from the result.
				var query = "SELECT r.prrelid::text AS tab, p.pubname AS pub\r\nFROM pg_publication_rel r JOIN pg_publication p ON p.oid = r.prpubid\r\nWHERE r.prrelid = ANY(" + OidArray(tables) + ")";
				var output = new Dictionary<string, HashSet<string>>();
				foreach (var row in session.Rows(query)) { Insert(output, SyncSession.Value(row, "tab"), SyncSession.Value(row, "pub")); }
				return output;
			}

			public PGParts Parts(List<string> tables, SyncVersion version) {
				var parts = new PGParts();
				if (tables.Count == 0) { return parts; }
				var oidArray = OidArray(tables);
				// Only user columns are read: positive attnum, not dropped, and declared locally
				// rather than purely inherited.
				var columns = "SELECT a.attrelid::text AS tab, a.attname AS name FROM pg_attribute a\r\nWHERE a.attrelid = ANY(" + oidArray + ") AND a.attnum > 0 AND NOT a.attisdropped AND a.attislocal";
				foreach (var row in session.Rows(columns)) { Insert(parts.Columns, SyncSession.Value(row, "tab"), SyncSession.Value(row, "name")); }
				// Index partitions attached to a parent index are skipped, so only the indexes
				// declared on the table itself remain.
				var indexes = "SELECT i.indrelid::text AS tab, c.relname AS name FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid\r\nWHERE i.indrelid = ANY(" + oidArray + ") AND NOT EXISTS (SELECT 1 FROM pg_inherits h WHERE h.inhrelid = i.indexrelid)";
				foreach (var row in session.Rows(indexes)) { Insert(parts.Indexes, SyncSession.Value(row, "tab"), SyncSession.Value(row, "name")); }
				// tgparentid exists from version 13. Testing it for 0 excludes triggers cloned
				// onto partitions from their parent.
				var userOnly = version.Major >= 13 ? " AND t.tgparentid = 0" : "";
				// tgisinternal excludes system-generated triggers, such as those backing foreign
				// key constraints.
				var triggers = "SELECT t.tgrelid::text AS tab, t.tgname AS name FROM pg_trigger t\r\nWHERE t.tgrelid = ANY(" + oidArray + ") AND NOT t.tgisinternal" + userOnly;
				foreach (var row in session.Rows(triggers)) { Insert(parts.Triggers, SyncSession.Value(row, "tab"), SyncSession.Value(row, "name")); }
				// pg_policy and the relrowsecurity and relforcerowsecurity columns exist only from
				// 9.5, so older servers leave these sets empty.
				if (version >= new SyncVersion(9, 5)) {
					var policies = "SELECT p.polrelid::text AS tab, p.polname AS name FROM pg_policy p WHERE p.polrelid = ANY(" + oidArray + ")";
					foreach (var row in session.Rows(policies)) { Insert(parts.Policies, SyncSession.Value(row, "tab"), SyncSession.Value(row, "name")); }
					var rowSecurity = "SELECT c.oid::text AS tab, c.relrowsecurity AS enabled, c.relforcerowsecurity AS forced\r\nFROM pg_class c WHERE c.oid = ANY(" + oidArray + ")";
					foreach (var row in session.Rows(rowSecurity)) {
						if (SyncSession.IsTrue(row, "enabled")) { parts.RowSecurity.Add(SyncSession.Value(row, "tab")); }
						if (SyncSession.IsTrue(row, "forced")) { parts.ForcedRowSecurity.Add(SyncSession.Value(row, "tab")); }
					}
				}
				// pg_statistic_ext exists from version 10. On older servers Statistics stays
				// empty.
				if (version.Major >= 10) {
					var statistics = "SELECT s.stxrelid::text AS tab, s.stxname AS name FROM pg_statistic_ext s WHERE s.stxrelid = ANY(" + oidArray + ")";
					foreach (var row in session.Rows(statistics)) { Insert(parts.Statistics, SyncSession.Value(row, "tab"), SyncSession.Value(row, "name")); }
				}
				return parts;
			}
		}
}
