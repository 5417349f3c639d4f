# Stands in for Google BigQuery's REST API v2 and Google's OAuth token endpoint, which cannot be
# had here: only the calls the BigQuery driver makes (stubs/Google.Cloud.BigQuery.V2 and
# Google.Apis.Auth). Python's sqlite3 does the data work: a project is an in-memory database, a
# dataset an attached one; the standard SQL the driver sends is turned into SQLite's
# (`name` and "text" quoting, a trailing comma before FROM, dataset.INFORMATION_SCHEMA.TABLES,
# CONCAT, CREATE/DROP SCHEMA). Result types come from the values (INTEGER, FLOAT, BYTES, STRING).
#   POST /token                                  a service account's signed JWT -> access token
#   GET  /bigquery/v2/projects/P/datasets[/D]    datasets.list / datasets.get
#   POST /bigquery/v2/projects/P/queries         jobs.query (first page)
#   GET  /bigquery/v2/projects/P/queries/JOB     jobs.getQueryResults (pageToken)
# Usage: server.py PORT   (listens on 127.0.0.1)
import base64
import json
import re
import secrets
import sqlite3
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGE_ROWS = 2  # rows a page: longer results are read on through getQueryResults' pageToken
lock = threading.Lock()
projects, jobs, tokens = {}, {}, {}


def project(name):
    if name not in projects:
        db = sqlite3.connect(":memory:", check_same_thread=False, isolation_level=None)
        db.create_function("CONCAT", -1, lambda *a: None if None in a else "".join(map(str, a)))
        projects[name] = db
    return projects[name]


def datasets(db):
    return [row[1] for row in db.execute("PRAGMA database_list") if row[1] not in ("main", "temp")]


def translate(sql, name):
    """BigQuery standard SQL to SQLite: quoting, trailing comma, INFORMATION_SCHEMA.TABLES."""
    out, i = [], 0
    for m in re.finditer(r"`([^`]*)`|\"((?:[^\"\\]|\\.)*)\"|'((?:[^'\\]|\\.)*)'", sql):
        out.append(sql[i:m.start()])
        if m.group(1) is not None:
            out.append('"' + m.group(1).replace('"', '""') + '"')
        else:
            text = m.group(2) if m.group(2) is not None else m.group(3)
            out.append("'" + re.sub(r"\\(.)", r"\1", text).replace("'", "''") + "'")
        i = m.end()
    out.append(sql[i:])
    sql = "".join(out)
    sql = re.sub(r",(\s*)FROM\b", r"\1FROM", sql, flags=re.I)
    tables = ("(SELECT '%s' AS table_catalog, '{0}' AS table_schema, name AS table_name, "
              "CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS table_type "
              "FROM \"{0}\".sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%%')") % name
    return re.sub(r'"?(\w+)"?\s*\.\s*"?INFORMATION_SCHEMA"?\s*\.\s*"?TABLES"?',
                  lambda m: tables.format(m.group(1)), sql, flags=re.I)


def bq_type(values):
    kinds = {type(v) for v in values if v is not None}
    if kinds == {int}:
        return "INTEGER"
    if kinds and kinds <= {int, float}:
        return "FLOAT"
    return "BYTES" if kinds == {bytes} else "STRING"


def cell(v):
    if v is None or isinstance(v, str):
        return {"v": v}
    return {"v": base64.b64encode(v).decode() if isinstance(v, bytes) else repr(v) if isinstance(v, float) else str(v)}


def run(name, sql):
    """Runs one statement; returns the jobs.query answer without its rows."""
    db = project(name)
    schema = re.match(r"\s*(CREATE|DROP)\s+SCHEMA\s+(IF\s+(?:NOT\s+)?EXISTS\s+)?[`\"]?(\w+)[`\"]?\s*(CASCADE)?\s*;?\s*$", sql, re.I)
    if schema:
        create, guarded, dataset, cascade = schema.group(1).upper() == "CREATE", schema.group(2), schema.group(3), schema.group(4)
        if (dataset in datasets(db)) == create:
            if guarded:
                return {}, []
            raise sqlite3.OperationalError(("Already Exists: Dataset %s:%s" if create else "Not found: Dataset %s:%s") % (name, dataset))
        if create:
            db.execute("ATTACH DATABASE ':memory:' AS \"%s\"" % dataset)
        else:
            if not cascade and db.execute("SELECT count(*) FROM \"%s\".sqlite_master" % dataset).fetchone()[0]:
                raise sqlite3.OperationalError("Dataset %s:%s is still in use" % (name, dataset))
            db.execute("DETACH DATABASE \"%s\"" % dataset)
        return {}, []
    cursor = db.execute(translate(sql, name))
    rows = cursor.fetchall()
    if cursor.description is None:
        dml = re.match(r"\s*(INSERT|UPDATE|DELETE|MERGE)\b", sql, re.I)
        return ({"numDmlAffectedRows": str(cursor.rowcount)} if dml else {}), []
    fields = [{"name": d[0], "type": bq_type([r[i] for r in rows]), "mode": "NULLABLE"} for i, d in enumerate(cursor.description)]
    return {"schema": {"fields": fields}, "totalRows": str(len(rows))}, [{"f": [cell(v) for v in r]} for r in rows]


def page(job_id, start):
    answer, rows, name = jobs[job_id]
    result = dict(answer, kind="bigquery#queryResponse", jobComplete=True,
                  jobReference={"projectId": name, "jobId": job_id, "location": "US"})
    if rows:
        result["rows"] = rows[start:start + PAGE_ROWS]
    if start + PAGE_ROWS < len(rows):
        result["pageToken"] = str(start + PAGE_ROWS)
    return result


class Api(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, reason, message):
        state = {400: "INVALID_ARGUMENT", 401: "UNAUTHENTICATED", 404: "NOT_FOUND"}[status]
        self.answer(status, {"error": {"code": status, "message": message, "status": state, "errors": [
            {"message": message, "domain": "global", "reason": reason}]}})

    def token(self, form):
        # A service account's JWT bearer grant: the claims are checked (not the signature, whose
        # public key Google would hold).
        try:
            claims = json.loads(base64.urlsafe_b64decode(form["assertion"].split(".")[1] + "=="))
            if form.get("grant_type") != "urn:ietf:params:oauth:grant-type:jwt-bearer":
                raise ValueError("unsupported grant_type")
            if not claims.get("iss") or not claims.get("scope") or claims.get("exp", 0) < time.time():
                raise ValueError("the assertion lacks iss or scope, or has expired")
        except (KeyError, IndexError, ValueError) as e:
            return self.answer(400, {"error": "invalid_grant", "error_description": "Invalid JWT: %s" % e})
        token = secrets.token_urlsafe(24)
        tokens[token] = time.time() + 3600
        self.answer(200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600})

    def handle_api(self, body):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/token":
            return self.token(dict(urllib.parse.parse_qsl(body.decode())))
        bearer = (self.headers.get("Authorization") or "")[len("Bearer "):]
        if tokens.get(bearer, 0) < time.time():
            return self.error(401, "unauthorized", "Request had invalid authentication credentials.")
        parts = [urllib.parse.unquote(p) for p in url.path.split("/")[3:]]  # projects, P, ...
        args = dict(urllib.parse.parse_qsl(url.query))
        with lock:
            if parts[0] != "projects" or len(parts) < 3:
                return self.error(404, "notFound", "Not found: " + url.path)
            name, what = parts[1], parts[2]
            db = project(name)
            if what == "datasets" and len(parts) == 3:
                return self.answer(200, {"kind": "bigquery#datasetList", "datasets": [
                    {"id": "%s:%s" % (name, d), "datasetReference": {"projectId": name, "datasetId": d}} for d in datasets(db)]})
            if what == "datasets":
                if parts[3] not in datasets(db):
                    return self.error(404, "notFound", "Not found: Dataset %s:%s" % (name, parts[3]))
                return self.answer(200, {"kind": "bigquery#dataset", "id": "%s:%s" % (name, parts[3]),
                                         "datasetReference": {"projectId": name, "datasetId": parts[3]}})
            if what == "queries" and len(parts) == 3:
                try:
                    answer, rows = run(name, json.loads(body)["query"])
                except sqlite3.Error as e:
                    return self.error(400, "invalidQuery", str(e))
                job_id = "job_" + secrets.token_hex(8)
                jobs[job_id] = (answer, rows, name)
                return self.answer(200, page(job_id, 0))
            if what == "queries" and parts[3] in jobs:
                return self.answer(200, page(parts[3], int(args.get("pageToken") or 0)))
            return self.error(404, "notFound", "Not found: " + url.path)

    def do_GET(self):
        self.handle_api(b"")

    def do_POST(self):
        self.handle_api(self.rfile.read(int(self.headers.get("Content-Length") or 0)))

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Api).serve_forever()
