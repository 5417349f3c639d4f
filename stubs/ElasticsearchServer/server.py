# Stands in for an Elasticsearch 8 node's REST API, which no registry here serves, for the app's
# Elasticsearch driver (src/Drivers/ElasticSearch): GET /, GET /_resolve/index/{pattern},
# GET /{index}/_mapping, POST /_sql?format=json (fetch_size and cursor paging, POST /_sql/close),
# POST /{index}/_search and /_count (query DSL: match_all/none, term(s), ids, range, exists, wildcard,
# bool; sort with search_after), point-in-time paging (POST /{index}/_pit, POST /_search with a pit,
# DELETE /_pit), and the document writes (POST _update/{id} with a doc or the driver's field-setting
# script, PUT _create/{id}, POST _doc, DELETE _doc/{id}; routing, if_seq_no/if_primary_term), with
# Basic auth. Documents are kept in SQLite (Python's sqlite3); an index gets its mapping from the
# documents written to it (dynamic mapping), and SQL runs in SQLite over one view per index whose
# columns are the mapped fields. Errors are answered in Elasticsearch's error shape.
# Usage: python3 server.py PORT USER PASSWORD
import base64, fnmatch, functools, json, re, sqlite3, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

SCRIPT = "for (def entry : params.changes.entrySet()) { ctx._source[entry.getKey()] = entry.getValue(); }"
SQL_TYPES = {"date": "datetime", "date_nanos": "datetime"}
lock = threading.Lock()
db = sqlite3.connect(":memory:", check_same_thread=False)
db.execute("CREATE TABLE docs (idx TEXT, id TEXT, seq_no INTEGER, term INTEGER, version INTEGER, routing TEXT, source TEXT, PRIMARY KEY (idx, id))")
mappings, seqs, pits, cursors = {}, {}, {}, {}


class Failure(Exception):
    def __init__(self, status, kind, reason, body=None):
        self.status, self.body = status, body or {"error": {"root_cause": [{"type": kind, "reason": reason}], "type": kind, "reason": reason}, "status": status}


def missing_index(index):
    return Failure(404, "index_not_found_exception", "no such index [%s]" % index)


def dynamic(value):
    if isinstance(value, bool): return {"type": "boolean"}
    if isinstance(value, int): return {"type": "long"}
    if isinstance(value, float): return {"type": "float"}
    if isinstance(value, dict): return {"properties": {}}
    if isinstance(value, str) and re.fullmatch(r"\d{4}-\d{2}-\d{2}([T ][\d:.]+(Z|[+-]\d{2}:?\d{2})?)?", value): return {"type": "date"}
    return {"type": "text", "fields": {"keyword": {"type": "keyword", "ignore_above": 256}}}


def learn(properties, source):
    """Adds the fields a document brings to the mapping; True when it grew."""
    grew = False
    for key, value in source.items():
        value = next((v for v in value if v is not None), None) if isinstance(value, list) else value
        if value is None: continue
        if key not in properties:
            properties[key], grew = dynamic(value), True
        if isinstance(value, dict) and "properties" in properties[key]:
            grew = learn(properties[key]["properties"], value) or grew
    return grew


def columns(properties, prefix=""):
    """The SQL columns of a mapping: leaf fields by dotted name, with their type."""
    for key, field in sorted(properties.items()):
        if "properties" in field: yield from columns(field["properties"], prefix + key + ".")
        else: yield prefix + key, field["type"]


def quote(name):
    return '"%s"' % name.replace('"', '""')


def remap(index, source):
    new = index not in mappings
    if learn(mappings.setdefault(index, {}), source) or new:
        db.execute("DROP VIEW IF EXISTS temp.%s" % quote(index))
        select = ", ".join("json_extract(source, '$.%s') AS %s" % (".".join('"%s"' % p for p in name.split(".")).replace("'", "''"), quote(name))
                           for name, _ in columns(mappings[index])) or "NULL AS _"
        db.execute("CREATE TEMP VIEW %s AS SELECT %s FROM docs WHERE idx = '%s'" % (quote(index), select, index.replace("'", "''")))


def lookup(source, path):
    value = source
    for part in path.split("."):
        if not isinstance(value, dict):
            return value  # a multi-field such as name.keyword reads its parent's value
        value = value.get(part)
    return value


def values(doc, field):
    value = doc[field] if field in ("_id", "_index", "_routing") else lookup(doc["_source"], field)
    return [v for v in (value if isinstance(value, list) else [value]) if v is not None]


def compare(a, b):
    return (a > b) - (a < b) if type(a) == type(b) or (isinstance(a, (int, float)) and isinstance(b, (int, float))) else (str(a) > str(b)) - (str(a) < str(b))


def matches(query, doc):
    (kind, spec), = query.items()
    if kind == "match_all": return True
    if kind == "match_none": return False
    if kind == "ids": return doc["_id"] in spec["values"]
    if kind == "exists": return bool(values(doc, spec["field"]))
    if kind == "bool":
        clauses = lambda name: spec.get(name) if isinstance(spec.get(name), list) else ([spec[name]] if name in spec else [])
        should = sum(matches(q, doc) for q in clauses("should"))
        needed = int(spec.get("minimum_should_match", 0 if clauses("must") or clauses("filter") else min(1, len(clauses("should")))))
        return all(matches(q, doc) for q in clauses("must") + clauses("filter")) and not any(matches(q, doc) for q in clauses("must_not")) and should >= needed
    (field, value), = spec.items()
    found = values(doc, field)
    if kind == "term": return (value["value"] if isinstance(value, dict) else value) in found
    if kind == "terms": return any(v in found for v in value)
    if kind == "range":
        tests = {"gt": lambda c: c > 0, "gte": lambda c: c >= 0, "lt": lambda c: c < 0, "lte": lambda c: c <= 0}
        return any(all(tests[op](compare(v, bound)) for op, bound in value.items() if op in tests) for v in found)
    if kind == "wildcard":
        pattern, fold = (value.get("value") or value.get("wildcard"), value.get("case_insensitive")) if isinstance(value, dict) else (value, False)
        return any(fnmatch.fnmatchcase(str(v).lower() if fold else str(v), pattern.lower() if fold else pattern) for v in found)
    raise Failure(400, "parsing_exception", "unknown query [%s] (not supported by the MelsaVel stand-in)" % kind)


def documents(index):
    if index not in mappings: raise missing_index(index)
    return [{"_index": index, "_id": r[0], "_seq_no": r[1], "_primary_term": r[2], "_version": r[3], "_routing": r[4], "_source": json.loads(r[5]), "_doc": r[6]}
            for r in db.execute("SELECT id, seq_no, term, version, routing, source, rowid FROM docs WHERE idx = ? ORDER BY rowid", (index,))]


def search(docs, body, params):
    hits = [d for d in docs if matches(body.get("query") or {"match_all": {}}, d)]
    keys = []
    for entry in body.get("sort") or []:
        (field, order), = (entry.items() if isinstance(entry, dict) else [(entry, {})])
        keys.append((field, (order.get("order") if isinstance(order, dict) else order) or ("desc" if field == "_score" else "asc")))
    key = lambda d: [1.0 if f == "_score" else d["_doc"] if f in ("_doc", "_shard_doc") else (values(d, f) or [None])[0] for f, _ in keys]
    def order(a, b):
        for (x, y, (_, direction)) in zip(a, b, keys):
            c = 0 if x == y else 1 if x is None else -1 if y is None else compare(x, y) * (-1 if direction == "desc" else 1)
            if c: return c
        return 0
    ranked = sorted(hits, key=lambda d: functools.cmp_to_key(order)(key(d)))
    if body.get("search_after") is not None:
        ranked = [d for d in ranked if order(key(d), body["search_after"]) > 0]
    start, size = int(body.get("from", 0)), int(body.get("size", 10))
    if start + size > 10000:
        raise Failure(400, "illegal_argument_exception", "Result window is too large, from + size must be less than or equal to: [10000] but was [%d]. "
                      "See the scroll api for a more efficient way to request large data sets." % (start + size))
    page = []
    for d in ranked[start:start + size]:
        hit = {"_index": d["_index"], "_id": d["_id"], "_score": None if keys else 1.0}
        if d["_routing"] is not None: hit["_routing"] = d["_routing"]
        chosen = body.get("_source", True)
        if chosen is not False:
            hit["_source"] = d["_source"] if chosen is True else {f: lookup(d["_source"], f) for f in chosen if lookup(d["_source"], f) is not None}
        if body.get("seq_no_primary_term"): hit["_seq_no"], hit["_primary_term"] = d["_seq_no"], d["_primary_term"]
        fields = {f: ([d["_routing"]] if f == "_routing" else values(d, f)) for f in body.get("fields") or []}
        if any(v and v != [None] for v in fields.values()): hit["fields"] = {f: v for f, v in fields.items() if v and v != [None]}
        if keys: hit["sort"] = key(d)
        page.append(hit)
    result = {"took": 1, "timed_out": False, "_shards": {"total": 1, "successful": 1, "skipped": 0, "failed": 0},
              "hits": {"max_score": None if keys else 1.0, "hits": page}}
    if body.get("track_total_hits", True) is not False: result["hits"]["total"] = {"value": len(hits), "relation": "eq"}
    return result


def written(index, doc_id, row, result, status=200):
    return status, {"_index": index, "_id": doc_id, "_version": row[2], "result": result, "_shards": {"total": 1, "successful": 1, "failed": 0},
                    "_seq_no": row[0], "_primary_term": row[1]}


def write(index, doc_id, params, source=None, update=None, create=False, delete=False):
    current = db.execute("SELECT seq_no, term, version, source FROM docs WHERE idx = ? AND id = ?", (index, doc_id)).fetchone()
    if "if_seq_no" in params and (current is None or (current[0], current[1]) != (int(params["if_seq_no"]), int(params.get("if_primary_term", -1)))):
        raise Failure(409, "version_conflict_engine_exception", "[%s]: version conflict, required seqNo [%s], primary term [%s]. %s" % (
            doc_id, params["if_seq_no"], params.get("if_primary_term"), "current document has seqNo [%d] and primary term [%d]" % current[:2]
            if current else "but no document was found"))
    if create and current:
        raise Failure(409, "version_conflict_engine_exception", "[%s]: version conflict, document already exists (current version [%d])" % (doc_id, current[2]))
    if (update is not None or delete) and current is None:
        if delete: return 404, {"_index": index, "_id": doc_id, "_version": 1, "result": "not_found", "_shards": {"total": 1, "successful": 1, "failed": 0}}
        raise Failure(404, "document_missing_exception", "[%s]: document missing" % doc_id)
    if update is not None:
        source = json.loads(current[3])
        if "doc" in update:
            before = json.dumps(source, sort_keys=True)
            source.update(update["doc"])
            if json.dumps(source, sort_keys=True) == before: return written(index, doc_id, current, "noop")
        elif (update.get("script") or {}).get("source") == SCRIPT:
            source.update(update["script"]["params"]["changes"])
        else:
            raise Failure(400, "illegal_argument_exception", "the MelsaVel stand-in runs only the driver's field-setting script")
    seqs[index] = seqs.get(index, -1) + 1
    row = (seqs[index], 1, (current[2] + 1) if current else 1)
    if delete:
        db.execute("DELETE FROM docs WHERE idx = ? AND id = ?", (index, doc_id))
        return written(index, doc_id, row, "deleted")
    remap(index, source)
    db.execute("INSERT INTO docs VALUES (?, ?, ?, ?, ?, ?, ?) ON CONFLICT (idx, id) DO UPDATE SET seq_no = excluded.seq_no, term = excluded.term, "
               "version = excluded.version, source = excluded.source", (index, doc_id, row[0], row[1], row[2], params.get("routing"), json.dumps(source)))
    return written(index, doc_id, row, "updated" if current else "created", 200 if current else 201)


def sql(body):
    if "cursor" in body:
        if body["cursor"] not in cursors: raise Failure(400, "illegal_argument_exception", "unknown cursor")
        rows, size = cursors.pop(body["cursor"])
        result = {"rows": rows[:size]}
    else:
        try:
            cursor = db.execute(body["query"])
        except sqlite3.Error as e:
            raise Failure(400, "verification_exception", "Found 1 problem\n%s" % e)
        rows, size = [list(r) for r in cursor.fetchall()], int(body.get("fetch_size", 1000))
        kinds = {name: kind for fields in mappings.values() for name, kind in columns(fields)}
        names = [d[0] for d in cursor.description or []]
        types = [SQL_TYPES.get(kinds.get(n), kinds.get(n)) or next(({bool: "boolean", int: "long", float: "double", str: "keyword"}[type(r[i])]
                 for r in rows if r[i] is not None), "null") for i, n in enumerate(names)]
        for r in rows:
            r[:] = [bool(v) if t == "boolean" and v is not None else v for v, t in zip(r, types)]
        result = {"columns": [{"name": n, "type": t} for n, t in zip(names, types)], "rows": rows[:size]}
    if len(rows) > size:
        result["cursor"] = base64.b64encode(uuid.uuid4().bytes).decode()
        cursors[result["cursor"]] = (rows[size:], size)
    return result


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True  # a reply's headers and body go out without waiting for an ACK

    def reply(self, status, value):
        data = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        if status == 401: self.send_header("WWW-Authenticate", 'Basic realm="security" charset="UTF-8"')
        self.end_headers()
        self.wfile.write(data)

    def handle_request(self):
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.split("/") if p]
        params = {k: v[0] for k, v in parse_qs(url.query).items()}
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            if self.headers.get("Authorization") != "Basic " + base64.b64encode(("%s:%s" % (USER, PASSWORD)).encode()).decode():
                user = base64.b64decode((self.headers.get("Authorization") or "")[6:]).decode().split(":", 1)[0]
                raise Failure(401, "security_exception", "unable to authenticate user [%s] for REST request [%s]" % (user, url.path))
            body = json.loads(raw) if raw.strip() else {}
            with lock:
                self.reply(*self.route(self.command, parts, params, body))
        except Failure as f:
            self.reply(f.status, f.body)
        except (ValueError, KeyError, TypeError) as e:
            self.reply(400, Failure(400, "parsing_exception", "%s: %s" % (type(e).__name__, e)).body)

    def route(self, method, parts, params, body):
        head, rest = (parts[0] if parts else ""), parts[1:]
        if method == "GET" and not parts:
            return 200, {"name": "melsavel-stand-in", "cluster_name": "melsavel", "cluster_uuid": "stand-in",
                         "version": {"number": "8.0.0-stand-in", "build_flavor": "stand-in"}, "tagline": "You Know, for Search"}
        if method == "GET" and head == "_resolve" and rest[:1] == ["index"]:
            return 200, {"indices": [{"name": n} for n in sorted(mappings) if fnmatch.fnmatchcase(n, rest[1] if len(rest) > 1 else "*")]}
        if head == "_sql" and method == "POST":
            if rest == ["close"]: return 200, {"succeeded": cursors.pop(body.get("cursor"), None) is not None}
            return 200, sql(body)
        if head == "_pit" and method == "DELETE":
            found = pits.pop(body.get("id"), None) is not None
            return (200 if found else 404), {"succeeded": found, "num_freed": int(found)}
        if head == "_search" and method in ("POST", "GET"):
            pit = (body.get("pit") or {}).get("id")
            if pit not in pits: raise Failure(404, "search_context_missing_exception", "No search context found for id [%s]" % pit)
            result = search(pits[pit], body, params)
            result["pit_id"] = pit
            return 200, result
        index, action = head, (rest[0] if rest else "")
        if method == "GET" and action == "_mapping":
            documents(index)
            return 200, {index: {"mappings": {"properties": mappings[index]}}}
        if method in ("POST", "GET") and action == "_search":
            return 200, search(documents(index), body, params)
        if method in ("POST", "GET") and action == "_count":
            return 200, {"count": sum(matches(body.get("query") or {"match_all": {}}, d) for d in documents(index)),
                         "_shards": {"total": 1, "successful": 1, "skipped": 0, "failed": 0}}
        if method == "POST" and action == "_pit":
            pit = base64.b64encode(uuid.uuid4().bytes).decode()
            pits[pit] = documents(index)
            return 200, {"id": pit}
        if method == "POST" and action == "_update" and len(rest) == 2:
            return write(index, rest[1], params, update=body)
        if method == "PUT" and action == "_create" and len(rest) == 2:
            return write(index, rest[1], params, source=body, create=True)
        if method == "POST" and action == "_doc" and len(rest) == 1:
            return write(index, base64.urlsafe_b64encode(uuid.uuid4().bytes[:15]).decode(), params, source=body, create=True)
        if method == "DELETE" and action == "_doc" and len(rest) == 2:
            return write(index, rest[1], params, delete=True)
        raise Failure(405, "illegal_argument_exception", "Incorrect HTTP method for uri [/%s] and method [%s]" % ("/".join(parts), method))

    do_GET = do_POST = do_PUT = do_DELETE = handle_request

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    PORT, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
