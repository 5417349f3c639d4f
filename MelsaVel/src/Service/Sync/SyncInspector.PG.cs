/*
 * Queries the PostgreSQL system catalogs through the session to work out what dropping a set of
 * objects would reach, what would block it and how ownership and privileges of copied relations
 * get rebuilt. The dropped map, catalog name to oid strings, is the common input: Closure turns it
 * into a recursive query prefix that the other methods extend with their own CTEs or a final
 * SELECT. OtherDumpedObjects widens that map round by round, while DroppedRelations, Dependents
 * and OpenTransactions report closure relations, blocking dependents and other sessions' locks.
 * OwnersAndGrants and NotReapplied read ownership, table ACLs and default ACLs to emit SQL
 * statements and localized notes.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service.Sync;

internal sealed partial class SyncInspector
{
    private sealed partial class PGReader
    {
        /// <summary>
        /// Returns only the WITH RECURSIVE prefix with no final SELECT, so every caller must append
        /// either ",\n" plus more CTEs or a SELECT. Each catalog key becomes one root branch that
        /// pairs the catalog's oid with every listed oid via unnest; keys are sorted so identical
        /// maps give identical SQL text.
        /// </summary>
        private static string Closure(Dictionary<string, List<string>> dropped)
        {
            // A catalog whose list Find cannot return is treated as an empty list.
            IEnumerable<string> union = Sorted(dropped.Keys)
                .Select(catalog => "SELECT '" + catalog + "'::regclass::oid, unnest(" +
                    OidArray(Find(dropped, catalog) ?? new()) + ")");
            string roots = string.Join("\n  UNION ALL ", union);
            // The recursive step adds objects that depend on a closure member automatically ('a')
            // or internally ('i'), the kinds PostgreSQL drops along with their referent. Plain
            // UNION, not UNION ALL, discards rows already present, which ends the recursion even
            // when dependencies form a cycle.
            return "WITH RECURSIVE dropped(classid, objid) AS (\r\n  " + roots + "\r\n),\r\n" +
                "closure(classid, objid) AS (\r\n"
                + "  SELECT classid, objid FROM dropped\r\n"
                + "  UNION\r\n  SELECT d.classid, d.objid FROM closure c\r\n"
                + "  JOIN pg_depend d ON d.refclassid = c.classid AND d.refobjid = c.objid\r\n"
                + "  WHERE d.deptype IN ('a', 'i')\r\n)";
        }

        /// <summary>
        /// Each round asks for objects outside the closure that have a normal ('n') dependency on
        /// something inside it, skipping extensions and extension members ('e'). Rows accepted by
        /// matching, or all rows when matching is null, are appended to the map and their keys
        /// returned, so the next round's closure includes them and their automatic dependents. A
        /// key looks like "pg_class:public.v", the catalog name and the object's identity joined by
        /// a colon.
        /// </summary>
        public (Dictionary<string, List<string>> Dropped, HashSet<string> Implicit) OtherDumpedObjects(
            Dictionary<string, List<string>> dropped, HashSet<string>? matching)
        {
            // Copies the map and each oid list, so the caller's dictionary is never modified by
            // the appends below.
            dropped = dropped.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
            HashSet<string> implicitKeys = new();
            // At most eight rounds, each reaching one more level of normal dependents, so the
            // number of queries stays bounded.
            for (int round = 0; round < 8; round++)
            {
                string query = Closure(dropped) + """
,
edges AS (
  SELECT DISTINCT d.classid, d.objid
  FROM pg_depend d JOIN closure c ON c.classid = d.refclassid AND c.objid = d.refobjid
  WHERE d.deptype = 'n'
    AND NOT EXISTS (SELECT 1 FROM closure x WHERE x.classid = d.classid AND x.objid = d.objid)
)
SELECT e.classid::regclass::text AS catalog, e.objid::text AS oid,
  e.classid::regclass::text || ':' || COALESCE((pg_identify_object(e.classid, e.objid, 0)).identity, '') AS key
FROM edges e
WHERE e.classid <> 'pg_extension'::regclass
  AND NOT EXISTS (SELECT 1 FROM pg_depend x WHERE x.classid = e.classid AND x.objid = e.objid AND x.deptype = 'e')
""";
                bool progressed = false;
                foreach (RowInterface row in session.Rows(query))
                {
                    string catalog = SyncSession.Value(row, "catalog");
                    string oid = SyncSession.Value(row, "oid");
                    string key = SyncSession.Value(row, "key");
                    // Only catalog names made of lowercase letters and underscores and purely
                    // numeric oids are taken, because both are spliced into the next round's SQL
                    // by Closure.
                    if (catalog.All(character => character is >= 'a' and <= 'z' or '_') && IsNumber(oid) &&
                        (matching is null || matching.Contains(key)))
                    {
                        Append(dropped, catalog, oid);
                        implicitKeys.Add(key);
                        // The query already excludes closure members, so every appended row is a
                        // new object and counts as progress.
                        progressed = true;
                    }
                }
                // A round that adds nothing leaves the closure unchanged, so further rounds would
                // return the same empty result.
                if (!progressed)
                {
                    break;
                }
            }
            return (dropped, implicitKeys);
        }

        /// <summary>
        /// Returns, as text, the oids of every closure member stored in pg_class: tables, indexes,
        /// sequences, views and other relation kinds alike.
        /// </summary>
        private List<string> DroppedRelations(Dictionary<string, List<string>> dropped)
        {
            string query = Closure(dropped) + "\r\nSELECT objid::text AS oid FROM closure WHERE classid = 'pg_class'::regclass";
            return session.Rows(query).Select(row => SyncSession.Value(row, "oid")).ToList();
        }

        /// <summary>
        /// The SQL finds normal dependency edges from objects outside the closure onto objects
        /// inside it, maps each end to an owning relation or type (index to its table, owned
        /// sequence to its table, rule, default, trigger and policy to their relation), names it,
        /// and sorts by dependent then referenced schema and name. Each row becomes a dependent and
        /// the closure member blocking it, both lifted to their top table where applicable.
        /// </summary>
        private List<SyncDependent> Dependents(Dictionary<string, List<string>> dropped, PGSource source, PGCatalog catalog, HashSet<string> closure)
        {
            string query = Closure(dropped) + """
,
edges AS (
  SELECT DISTINCT d.classid, d.objid, d.refclassid, d.refobjid
  FROM pg_depend d JOIN closure c ON c.classid = d.refclassid AND c.objid = d.refobjid
  WHERE d.deptype = 'n'
    AND NOT EXISTS (SELECT 1 FROM closure x WHERE x.classid = d.classid AND x.objid = d.objid)
),
objs AS (
  SELECT classid, objid FROM edges UNION SELECT refclassid, refobjid FROM edges
),
owners AS (
  SELECT o.classid, o.objid,
    CASE o.classid
      WHEN 'pg_class'::regclass::oid THEN COALESCE(
        (SELECT i.indrelid FROM pg_index i WHERE i.indexrelid = o.objid),
        (SELECT d.refobjid FROM pg_depend d JOIN pg_class s ON s.oid = d.objid
          WHERE d.classid = 'pg_class'::regclass AND d.objid = o.objid AND s.relkind = 'S'
            AND d.refclassid = 'pg_class'::regclass AND d.deptype IN ('a', 'i') LIMIT 1),
        o.objid)
      WHEN 'pg_rewrite'::regclass::oid THEN (SELECT r.ev_class FROM pg_rewrite r WHERE r.oid = o.objid)
      WHEN 'pg_constraint'::regclass::oid THEN
        (SELECT NULLIF(k.conrelid, 0) FROM pg_constraint k WHERE k.oid = o.objid)
      WHEN 'pg_attrdef'::regclass::oid THEN (SELECT a.adrelid FROM pg_attrdef a WHERE a.oid = o.objid)
      WHEN 'pg_trigger'::regclass::oid THEN (SELECT t.tgrelid FROM pg_trigger t WHERE t.oid = o.objid)
      WHEN 'pg_policy'::regclass::oid THEN (SELECT p.polrelid FROM pg_policy p WHERE p.oid = o.objid)
      WHEN 'pg_type'::regclass::oid THEN (SELECT t.typrelid FROM pg_type t JOIN pg_class r ON r.oid = t.typrelid
        WHERE t.oid = o.objid AND r.relkind <> 'c')
    END AS relid,
    CASE o.classid
      WHEN 'pg_type'::regclass::oid THEN o.objid
      WHEN 'pg_constraint'::regclass::oid THEN
        (SELECT NULLIF(k.contypid, 0) FROM pg_constraint k WHERE k.oid = o.objid)
    END AS typid
  FROM objs o
),
named AS (
  SELECT w.classid, w.objid,
    CASE
      WHEN c.oid IS NOT NULL THEN CASE c.relkind WHEN 'v' THEN 'view' WHEN 'm' THEN 'materialized view'
        WHEN 'S' THEN 'sequence' WHEN 'f' THEN 'foreign table' WHEN 'c' THEN 'type' ELSE 'table' END
      WHEN t.oid IS NOT NULL THEN CASE t.typtype WHEN 'd' THEN 'domain' ELSE 'type' END
      WHEN p.oid IS NOT NULL THEN 'function'
      WHEN s.oid IS NOT NULL THEN 'schema'
      ELSE (pg_identify_object(w.classid, w.objid, 0)).type
    END AS kind,
    CASE
      WHEN c.oid IS NOT NULL THEN cn.nspname::text
      WHEN t.oid IS NOT NULL THEN tn.nspname::text
      WHEN p.oid IS NOT NULL THEN pn.nspname::text
      ELSE ''
    END AS schema,
    CASE
      WHEN c.oid IS NOT NULL THEN c.relname::text
      WHEN t.oid IS NOT NULL THEN t.typname::text
      WHEN p.oid IS NOT NULL THEN p.proname || '(' || pg_get_function_identity_arguments(p.oid) || ')'
      WHEN s.oid IS NOT NULL THEN s.nspname::text
      ELSE (pg_identify_object(w.classid, w.objid, 0)).identity
    END AS name
  FROM owners w
  LEFT JOIN pg_class c ON c.oid = w.relid
  LEFT JOIN pg_namespace cn ON cn.oid = c.relnamespace
  LEFT JOIN pg_type t ON c.oid IS NULL AND t.oid = w.typid
  LEFT JOIN pg_namespace tn ON tn.oid = t.typnamespace
  LEFT JOIN pg_proc p ON w.classid = 'pg_proc'::regclass::oid AND p.oid = w.objid
  LEFT JOIN pg_namespace pn ON pn.oid = p.pronamespace
  LEFT JOIN pg_namespace s ON w.classid = 'pg_namespace'::regclass::oid AND s.oid = w.objid
)
SELECT DISTINCT d.kind, d.schema, d.name, r.kind AS ref_kind, r.schema AS ref_schema, r.name AS ref_name
FROM edges e
JOIN named d ON d.classid = e.classid AND d.objid = e.objid
JOIN named r ON r.classid = e.refclassid AND r.objid = e.refobjid
ORDER BY 2, 3, 5, 6
""";
            // Maps a relation oid to its parent's oid; Top walks this chain upward.
            Dictionary<string, string> parents = catalog.Parents;

            // A table climbs to its parent only while the parent lies on the same side of the dropped closure.
            SyncObjectName Top(SyncObjectName name, string kind, bool isDropped)
            {
                // Only tables and foreign tables climb; other kinds, and names missing from
                // catalog.ByName, are returned unchanged.
                if (kind != "table" && kind != "foreign table" ||
                    Find(catalog.ByName, name) is not { } relation)
                {
                    return name;
                }
                string current = relation.Oid;
                // For a dependent (isDropped false) the walk stops at the first parent inside the
                // closure; for a blocker (true) at the first parent outside it.
                while (parents.TryGetValue(current, out string? parent) &&
                       closure.Contains(parent) == isDropped)
                {
                    current = parent;
                }
                // Falls back to the original name when the top oid is missing from catalog.ByOid.
                return Find(catalog.ByOid, current)?.Name ?? name;
            }

            List<SyncDependent> dependents = new();
            HashSet<SyncDependent> seen = new();
            foreach (RowInterface row in session.Rows(query))
            {
                string kind = SyncSession.Value(row, "kind");
                SyncObjectName self = Top(new SyncObjectName(SyncSession.Value(row, "schema"),
                    SyncSession.Value(row, "name")), kind, false);
                SyncObjectName blocker = Top(new SyncObjectName(SyncSession.Value(row, "ref_schema"),
                    SyncSession.Value(row, "ref_name")), SyncSession.Value(row, "ref_kind"), true);
                // An edge whose two ends resolve to the same relation, for instance two partitions
                // lifted to one root, names nothing separate to report.
                if (self == blocker)
                {
                    continue;
                }
                bool bearing = false;
                // bearing is set only outside whole-database scope, for a table, view or
                // materialized view found in the source catalog that is not listed as a child, and
                // then takes the relation's table or view flag.
                if (!source.Scope.IsWholeDatabase && kind is "table" or "view" or "materialized view" &&
                    Find(source.Catalog.ByName, self) is { } relation && !source.Catalog.IsChild.Contains(relation.Oid))
                {
                    bearing = relation.IsTable || relation.IsView;
                }
                SyncDependent item = new(self, kind, blocker, bearing);
                // Top can collapse different rows into the same pair, so duplicates by
                // SyncDependent equality are dropped while first-seen order is kept.
                if (seen.Add(item))
                {
                    dependents.Add(item);
                }
            }
            return dependents;
        }

        private List<string> OpenTransactions(List<string> relations)
        {
            // An empty list returns at once instead of sending an empty oid array.
            if (relations.Count == 0)
            {
                return new();
            }
            // Lists other backends in the current database holding any lock on the given relations
            // while inside a transaction; the own backend is excluded and the transaction age is
            // whole seconds since xact_start.
            string query = """
SELECT DISTINCT a.pid::text AS pid, COALESCE(a.usename::text, '') AS usename,
  COALESCE(host(a.client_addr), '') AS host, COALESCE(a.state, '') AS state,
  COALESCE(extract(epoch FROM now() - a.xact_start)::bigint, 0)::text AS seconds, COALESCE(a.query, '') AS query
FROM pg_locks l JOIN pg_stat_activity a ON a.pid = l.pid
WHERE l.relation = ANY(
""" + OidArray(relations) + """
)
  AND l.database = (SELECT d.oid FROM pg_database d WHERE d.datname = current_database())
  AND a.pid <> pg_backend_pid() AND a.xact_start IS NOT NULL
""";
            // Lines are sorted by numeric pid, so pid 9 comes before pid 10.
            return session.Rows(query).OrderBy(row => SyncSession.Integer(row, "pid"))
                .Select(row =>
                {
                    string age = string.Format(Localizer.Localized("Sync_open_for"), Lines.Duration(SyncSession.Integer(row, "seconds")));
                    string who = Lines.Session(SyncSession.Value(row, "usename"),
                        SyncSession.Value(row, "host"), SyncSession.Value(row, "state"), age);
                    return string.Format(Localizer.Localized("Sync_session_line"),
                        SyncSession.Value(row, "pid"), who, Lines.OneLine(SyncSession.Value(row, "query")));
                })
                .ToList();
        }

        // Rebuilds owners and grants of the copied relations and revokes what the login's default privileges would add.
        private (List<string> Statements, List<string> Sets, List<string> Drops) OwnersAndGrants(List<PGRelation> relations, string login,
            HashSet<string> droppedSchemas)
        {
            if (relations.Count == 0)
            {
                return (new(), new(), new());
            }
            // One oid array serves both the owner and the grant query.
            string ids = OidArray(relations.Select(relation => relation.Oid));
            Dictionary<string, string> owner = new();
            string ownerQuery = "SELECT c.oid::text AS oid, pg_get_userbyid(c.relowner)::text AS owner\r\n" +
                "FROM pg_class c WHERE c.oid = ANY(" + ids + ")";
            foreach (RowInterface row in session.Rows(ownerQuery))
            {
                owner[SyncSession.Value(row, "oid")] = SyncSession.Value(row, "owner");
            }
            Dictionary<string, List<PGGrant>> grants = new();
            // aclexplode yields one row per privilege and grantee; grantee 0 is PUBLIC and becomes
            // an empty name, and rows for the owner itself are skipped. Sorting by oid, grantee,
            // grantable, privilege keeps each group's privilege list alphabetical.
            string grantQuery = """
SELECT c.oid::text AS oid, CASE WHEN a.grantee = 0 THEN '' ELSE pg_get_userbyid(a.grantee)::text END AS grantee,
  a.privilege_type AS privilege, a.is_grantable AS grantable
FROM pg_class c CROSS JOIN LATERAL aclexplode(c.relacl) a
WHERE c.oid = ANY(
""" + ids + """
) AND a.grantee <> c.relowner
ORDER BY 1, 2, 4, 3
""";
            foreach (RowInterface row in session.Rows(grantQuery))
            {
                string oid = SyncSession.Value(row, "oid");
                string grantee = SyncSession.Value(row, "grantee");
                bool grantable = SyncSession.IsTrue(row, "grantable");
                if (!grants.TryGetValue(oid, out List<PGGrant>? list))
                {
                    list = new();
                    grants[oid] = list;
                }
                // Rows are merged per grantee and grant-option flag, so SELECT and INSERT granted
                // to one role without grant option become a single GRANT SELECT, INSERT statement.
                PGGrant? item = list.FirstOrDefault(item => item.Grantee == grantee && item.Grantable == grantable);
                if (item is null)
                {
                    item = new PGGrant(grantee, grantable);
                    list.Add(item);
                }
                item.Privileges.Add(SyncSession.Value(row, "privilege"));
            }
            Dictionary<string, HashSet<string>> defaults = new();
            // Reads default ACLs that the session user defines for tables ('r') and sequences
            // ('S'), leaving out entries for that role itself; defaclnamespace 0 marks a rule that
            // holds in every schema.
            string defaultQuery = """
SELECT d.defaclnamespace::text AS nsp, d.defaclobjtype::text AS kind, COALESCE(n.nspname::text, '') AS schema,
  CASE WHEN a.grantee = 0 THEN '' ELSE pg_get_userbyid(a.grantee)::text END AS grantee
FROM pg_default_acl d CROSS JOIN LATERAL aclexplode(d.defaclacl) a
LEFT JOIN pg_namespace n ON n.oid = d.defaclnamespace
WHERE d.defaclrole = (SELECT r.oid FROM pg_roles r WHERE r.rolname = session_user)
  AND d.defaclobjtype IN ('r', 'S') AND a.grantee <> d.defaclrole
""";
            HashSet<string> removedDefaults = new();
            foreach (RowInterface row in session.Rows(defaultQuery))
            {
                string nsp = SyncSession.Value(row, "nsp");
                if (droppedSchemas.Contains(nsp))
                {
                    // A default rule of a dropped schema goes with the schema and is reported separately.
                    removedDefaults.Add(SyncSession.Value(row, "schema"));
                    continue;
                }
                // Keys look like "2200:r", namespace oid and object kind, so the lookup below can
                // join schema-specific and global rules.
                Insert(defaults, nsp + ":" + SyncSession.Value(row, "kind"), SyncSession.Value(row, "grantee"));
            }

            List<string> statements = new();
            Dictionary<string, List<string>> sets = new();
            foreach (PGRelation relation in relations.OrderBy(relation => relation.Name))
            {
                string name = Quote(relation.Name);
                string kind = relation.Kind == "S" ? "SEQUENCE" : "TABLE";
                string letter = relation.Kind == "S" ? "S" : "r";
                // Joins the relation's schema rules with the global "0:" rules; an empty grantee
                // stands for PUBLIC.
                List<string> defaulted = Sorted((Find(defaults, relation.Namespace + ":" + letter) ?? new())
                    .Union(Find(defaults, "0:" + letter) ?? new()));
                // Revokes whatever the default rules would have granted, so only the source's own
                // grants remain after the GRANTs below.
                foreach (string grantee in defaulted)
                {
                    statements.Add("REVOKE ALL ON " + kind + " " + name + " FROM " +
                        (grantee.Length == 0 ? "PUBLIC" : Quote(grantee)) + ";");
                }
                // A relation missing from the owner query is treated as owned by the login.
                string intended = Find(owner, relation.Oid) ?? login;
                // A sequence whose Owner is set is kept under the login, so no ALTER OWNER is
                // emitted for it.
                if (relation.Kind == "S" && relation.Owner is not null)
                {
                    intended = login;
                }
                if (intended != login)
                {
                    statements.Add("ALTER " + relation.AlterKind + " " + name + " OWNER TO " + Quote(intended) + ";");
                }
                List<string> privileges = new();
                if (grants.TryGetValue(relation.Oid, out List<PGGrant>? list))
                {
                    // PUBLIC is revoked before reapplying grants, unless the default-rule loop
                    // above already emitted that same statement.
                    if (!defaulted.Contains(""))
                    {
                        statements.Add("REVOKE ALL ON " + kind + " " + name + " FROM PUBLIC;");
                    }
                    foreach (PGGrant grant in list)
                    {
                        string grantee = grant.Grantee.Length == 0 ? "PUBLIC" : Quote(grant.Grantee);
                        string option = grant.Grantable ? " WITH GRANT OPTION" : "";
                        statements.Add("GRANT " + string.Join(", ", grant.Privileges) + " ON " + kind + " " + name +
                            " TO " + grantee + option + ";");
                        string line = string.Format(Localizer.Localized("Sync_privileges_to"), string.Join(", ", grant.Privileges), grant.Grantee.Length == 0 ? "PUBLIC" : grant.Grantee);
                        privileges.Add(grant.Grantable ? line + " " + Localizer.Localized("Sync_with_grant_option") : line);
                    }
                }
                // The description combines owner and grants, either alone, or stays empty; a
                // default-privilege note is then prepended or appended in its lowercase form.
                string privilegeSummary = string.Join("; ", privileges);
                string setText = "";
                if (intended != login && privileges.Count > 0)
                {
                    setText = string.Format(Localizer.Localized("Sync_owner_grants"), intended, privilegeSummary);
                }
                else if (intended != login)
                {
                    setText = string.Format(Localizer.Localized("Sync_owner_x"), intended);
                }
                else if (privileges.Count > 0)
                {
                    setText = string.Format(Localizer.Localized("Sync_grants_x"), privilegeSummary);
                }
                if (defaulted.Count > 0)
                {
                    string listed = string.Join(", ", defaulted.Select(grantee => grantee.Length == 0 ? "PUBLIC" : grantee));
                    setText = setText.Length == 0
                        ? string.Format(Localizer.Localized("Sync_default_privileges_taken_back"), login, listed)
                        : setText + "; " + string.Format(Localizer.Localized("Sync_default_privileges_taken_back_lower"), login, listed);
                }
                if (setText.Length > 0)
                {
                    // Relations are grouped by identical description, so one line can cover
                    // several relation names.
                    Append(sets, setText, relation.Name.ToString());
                }
            }
            // Each description is sorted and followed by the names of its relations, formatted by
            // Lines.Names with the value 5.
            List<string> setLines = Sorted(sets.Keys).Select(set => set + ": " + Lines.Names(Find(sets, set) ?? new(), 5)).ToList();
            List<string> droppedDefaults = Sorted(removedDefaults)
                .Select(schema => string.Format(Localizer.Localized("Sync_default_privileges_dropped_schema"), login, schema))
                .ToList();
            return (statements, setLines, droppedDefaults);
        }

        // Lists column grants, object grants and other owners that the copy does not reapply.
        private List<string> NotReapplied(List<PGRelation> tables, List<(string Kind, List<PGObject> Items)> objects, string login)
        {
            // Notes come in three passes: column grants per table sorted by name, then objects
            // with grants, then objects owned by a role other than the login.
            List<string> notes = new();
            if (tables.Count > 0)
            {
                // Only user columns (attnum above zero) that are not dropped and carry their own
                // ACL are listed.
                string query = """
SELECT a.attrelid::text AS tab, a.attname AS name FROM pg_attribute a
WHERE a.attrelid = ANY(
""" + OidArray(tables.Select(table => table.Oid)) + """
) AND a.attnum > 0 AND NOT a.attisdropped
  AND a.attacl IS NOT NULL
""";
                Dictionary<string, List<string>> names = new();
                foreach (RowInterface row in session.Rows(query))
                {
                    Append(names, SyncSession.Value(row, "tab"), SyncSession.Value(row, "name"));
                }
                foreach (PGRelation table in tables.OrderBy(table => table.Name))
                {
                    if (names.TryGetValue(table.Oid, out List<string>? list))
                    {
                        notes.Add(string.Format(Localizer.Localized("Sync_column_grants_on"), table.Name.ToString(), string.Join(", ", Sorted(list))));
                    }
                }
            }
            foreach ((string label, List<PGObject> items) in objects)
            {
                foreach (PGObject item in items.Where(item => item.HasGrants).OrderBy(item => item.Name))
                {
                    notes.Add(string.Format(Localizer.Localized("Sync_grants_on"), label, item.Name.ToString()));
                }
            }
            foreach ((string label, List<PGObject> items) in objects)
            {
                // An empty owner is skipped, as is an object already owned by the login.
                foreach (PGObject item in items.Where(item => item.Owner.Length > 0 && item.Owner != login).OrderBy(item => item.Name))
                {
                    notes.Add(string.Format(Localizer.Localized("Sync_owner_of"), item.Owner, label, item.Name.ToString()));
                }
            }
            return notes;
        }
    }
}
