# Stands in for an InfluxDB 3 server (Core/Enterprise HTTP API), which no registry here serves, for the
# app's InfluxDB driver (src/Drivers/InfluxDB, InfluxDBClient): GET /ping, GET /api/v3/configure/database
# (format=json), POST /api/v3/query_sql ({db, q, format: json}: rows as JSON objects, NULLs left out),
# and POST /api/v3/write_lp (line protocol; how data gets in), each with a Bearer token. A database is an
# in-memory SQLite database (Python's sqlite3) that runs the SQL for real: each table lives in schema
# "iox", and information_schema.tables/columns describe them with InfluxDB 3's column types
# (tags Dictionary(Int32, Utf8), fields Float64/Int64/UInt64/Utf8/Boolean, time Timestamp). Errors
# carry SQLite's own text as {"error": ...}.
# Usage: python3 server.py PORT TOKEN
import datetime, json, sqlite3, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

VERSION = "3.0.0-stand-in"
TAG, TIME = "Dictionary(Int32, Utf8)", "Timestamp(Nanosecond, None)"
STORAGE = {TAG: "TEXT", TIME: "TEXT", "Utf8": "TEXT", "Float64": "REAL", "Int64": "INTEGER", "UInt64": "INTEGER", "Boolean": "INTEGER"}
PRECISION = {"ns": 1, "us": 1000, "ms": 1000000, "s": 1000000000}
lock = threading.Lock()
databases = {}  # name -> (connection, {table: {column: type}})


def database(name):
    if name not in databases:
        conn = sqlite3.connect(":memory:", check_same_thread=False)
        conn.execute("ATTACH ':memory:' AS iox")
        conn.execute("ATTACH ':memory:' AS information_schema")
        conn.execute("CREATE TABLE information_schema.tables (table_catalog, table_schema, table_name, table_type)")
        conn.execute("CREATE TABLE information_schema.columns (table_catalog, table_schema, table_name, column_name,"
                     " ordinal_position, data_type, is_nullable)")
        databases[name] = (conn, {})
    return databases[name]


def split(text, sep):
    """Splits at sep outside double quotes and backslash escapes, keeping the escapes."""
    parts, current, quoted, i = [], "", False, 0
    while i < len(text):
        c = text[i]
        if c == "\\" and i + 1 < len(text):
            current += text[i:i + 2]; i += 2; continue
        if c == '"':
            quoted = not quoted
        if c == sep and not quoted:
            parts.append(current); current = ""
        else:
            current += c
        i += 1
    return parts + [current]


def unescape(text):
    out, i = "", 0
    while i < len(text):
        if text[i] == "\\" and i + 1 < len(text):
            i += 1
        out += text[i]; i += 1
    return out


def field(raw):
    if raw.startswith('"'):
        return "Utf8", unescape(raw[1:-1])
    if raw[-1:] in ("i", "u"):
        return ("Int64" if raw[-1] == "i" else "UInt64"), int(raw[:-1])
    if raw in ("t", "T", "true", "True", "TRUE", "f", "F", "false", "False", "FALSE"):
        return "Boolean", int(raw[0] in "tT")
    return "Float64", float(raw)


def write(name, body, precision):
    conn, tables = database(name)
    for line in body.splitlines():
        if not line.strip() or line.lstrip().startswith("#"):
            continue
        parts = [p for p in split(line.strip(), " ") if p]
        series = split(parts[0], ",")
        table = unescape(series[0])
        values = {unescape(k): (TAG, unescape(v)) for k, v in (split(t, "=") for t in series[1:])}
        for pair in split(parts[1], ","):
            key, *raw = split(pair, "=")
            values[unescape(key)] = field("=".join(raw))
        ns = int(parts[2]) * PRECISION[precision] if len(parts) > 2 else int(datetime.datetime.now().timestamp() * 1e9)
        stamp = datetime.datetime.fromtimestamp(ns // 10**9, datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S")
        values["time"] = (TIME, stamp + (".%09d" % (ns % 10**9)).rstrip("0").rstrip(".") if ns % 10**9 else stamp)
        columns = tables.get(table)
        if columns is None:
            columns = tables[table] = {}
            conn.execute('CREATE TABLE iox."%s" ("time" TEXT)' % table.replace('"', '""'))
        for column, (kind, _) in values.items():
            if column not in columns:
                if column != "time":
                    conn.execute('ALTER TABLE iox."%s" ADD COLUMN "%s" %s' % (table.replace('"', '""'), column.replace('"', '""'), STORAGE[kind]))
                columns[column] = kind
            elif columns[column] != kind:
                raise ValueError("invalid column type for column '%s', expected %s, got %s" % (column, columns[column], kind))
        names = list(values)
        conn.execute('INSERT INTO iox."%s" (%s) VALUES (%s)' % (table.replace('"', '""'), ", ".join('"%s"' % n.replace('"', '""') for n in names),
                                                             ", ".join("?" * len(names))), [values[n][1] for n in names])
    conn.execute("DELETE FROM information_schema.tables")
    conn.execute("DELETE FROM information_schema.columns")
    for table, columns in tables.items():
        conn.execute("INSERT INTO information_schema.tables VALUES ('public', 'iox', ?, 'BASE TABLE')", (table,))
        for position, (column, kind) in enumerate(sorted(columns.items(), key=lambda c: (c[1] != TAG, c[1] == TIME, c[0]))):
            conn.execute("INSERT INTO information_schema.columns VALUES ('public', 'iox', ?, ?, ?, ?, ?)",
                         (table, column, position + 1, kind, "NO" if kind == TIME else "YES"))
    conn.commit()


def query(name, sql):
    conn, tables = databases[name]
    cursor = conn.execute(sql)
    names = [d[0] for d in cursor.description or []]
    booleans = {c for columns in tables.values() for c, kind in columns.items() if kind == "Boolean"}
    return [{n: (bool(v) if n in booleans else v) for n, v in zip(names, row) if v is not None} for row in cursor.fetchall()]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True  # a reply's headers and body go out without waiting for an ACK

    def reply(self, status, value=None):
        data = b"" if value is None else json.dumps(value, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("X-Influxdb-Version", VERSION)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_request(self):
        url = urlsplit(self.path)
        params = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.reply(401, {"error": "the request was not authenticated: invalid or missing token"})
        route = (self.command, url.path)
        with lock:
            try:
                if route == ("GET", "/ping"):
                    return self.reply(200, {"version": VERSION, "revision": "stand-in"})
                if route == ("GET", "/api/v3/configure/database"):
                    return self.reply(200, [{"iox::database": n} for n in sorted(databases)])
                if route == ("POST", "/api/v3/write_lp") and params.get("db"):
                    write(params.get("db", ""), body.decode(), params.get("precision", "ns"))
                    return self.reply(204)
                if route == ("POST", "/api/v3/query_sql"):
                    request = json.loads(body)
                    if request.get("db") not in databases:
                        return self.reply(404, {"error": "database not found: %s" % request.get("db")})
                    if request.get("format", "json") != "json":
                        return self.reply(400, {"error": "unsupported format: %s" % request.get("format")})
                    return self.reply(200, query(request["db"], request.get("q", "")))
                self.reply(404, {"error": "no route for %s %s" % route})
            except (sqlite3.Error, ValueError, KeyError, IndexError) as e:
                self.reply(400, {"error": str(e)})

    do_GET = do_POST = handle_request

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    PORT, TOKEN = int(sys.argv[1]), sys.argv[2]
    database("_internal")
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
