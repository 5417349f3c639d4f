# Stands in for a libSQL server (sqld / Turso) over Hrana's HTTP API, which no registry here serves,
# for the app's LibSQL driver (src/Drivers/LibSQL): POST /v2/pipeline with "execute" and "close"
# requests, Bearer token. Each execute runs its statement on one SQLite file through libsqlite3 itself
# (ctypes), so the answer carries what SQLite gives: typed values (integers as text, blobs as unpadded
# base64), the columns' declared types, and SQLite's own error text as a {"type": "error"} result.
# Usage: python3 server.py PORT DATABASE_FILE TOKEN
import base64, ctypes, ctypes.util, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lib = ctypes.CDLL(ctypes.util.find_library("sqlite3") or "libsqlite3.so.0")
P, S = ctypes.c_void_p, ctypes.c_char_p
for name, res, args in [("sqlite3_open", ctypes.c_int, [S, ctypes.POINTER(P)]), ("sqlite3_close_v2", ctypes.c_int, [P]),
                        ("sqlite3_busy_timeout", ctypes.c_int, [P, ctypes.c_int]), ("sqlite3_errmsg", S, [P]),
                        ("sqlite3_prepare_v2", ctypes.c_int, [P, S, ctypes.c_int, ctypes.POINTER(P), ctypes.POINTER(P)]),
                        ("sqlite3_step", ctypes.c_int, [P]), ("sqlite3_finalize", ctypes.c_int, [P]),
                        ("sqlite3_column_count", ctypes.c_int, [P]), ("sqlite3_column_name", S, [P, ctypes.c_int]),
                        ("sqlite3_column_decltype", S, [P, ctypes.c_int]), ("sqlite3_column_type", ctypes.c_int, [P, ctypes.c_int]),
                        ("sqlite3_column_int64", ctypes.c_int64, [P, ctypes.c_int]), ("sqlite3_column_double", ctypes.c_double, [P, ctypes.c_int]),
                        ("sqlite3_column_blob", P, [P, ctypes.c_int]), ("sqlite3_column_bytes", ctypes.c_int, [P, ctypes.c_int]),
                        ("sqlite3_changes", ctypes.c_int, [P]), ("sqlite3_last_insert_rowid", ctypes.c_int64, [P]),
                        ("sqlite3_extended_errcode", ctypes.c_int, [P]), ("sqlite3_stmt_readonly", ctypes.c_int, [P])]:
    fn = getattr(lib, name); fn.restype, fn.argtypes = res, args
CODES = {1: "SQLITE_ERROR", 5: "SQLITE_BUSY", 8: "SQLITE_READONLY", 19: "SQLITE_CONSTRAINT", 20: "SQLITE_MISMATCH", 25: "SQLITE_RANGE"}


def text(s, i):
    return ctypes.string_at(lib.sqlite3_column_blob(s, i), lib.sqlite3_column_bytes(s, i))


def value(s, i):
    kind = lib.sqlite3_column_type(s, i)
    if kind == 1: return {"type": "integer", "value": str(lib.sqlite3_column_int64(s, i))}
    if kind == 2: return {"type": "float", "value": lib.sqlite3_column_double(s, i)}
    if kind == 3: return {"type": "text", "value": text(s, i).decode("utf-8", "replace")}
    if kind == 4: return {"type": "blob", "base64": base64.b64encode(text(s, i)).decode().rstrip("=")}
    return {"type": "null"}


def execute(db, sql):
    """One statement, as Hrana's execute runs it: its columns and rows, or SQLite's error."""
    stmt, tail, more = P(), P(), P()
    if lib.sqlite3_prepare_v2(db, sql.encode(), -1, ctypes.byref(stmt), ctypes.byref(tail)) != 0:
        return error(db)
    # Like the server, one execute runs one statement: a second one after it is refused.
    lib.sqlite3_prepare_v2(db, ctypes.string_at(tail.value), -1, ctypes.byref(more), None)
    if more.value:
        lib.sqlite3_finalize(more); lib.sqlite3_finalize(stmt)
        return {"type": "error", "error": {"message": "SQL string contains more than one statement", "code": "SQL_MANY_STATEMENTS"}}
    try:
        n = lib.sqlite3_column_count(stmt)
        cols = [{"name": lib.sqlite3_column_name(stmt, i).decode(),
                 "decltype": (lambda d: d.decode() if d else None)(lib.sqlite3_column_decltype(stmt, i))} for i in range(n)]
        rows, rc = [], lib.sqlite3_step(stmt)
        while rc == 100:
            rows.append([value(stmt, i) for i in range(n)])
            rc = lib.sqlite3_step(stmt)
        if rc != 101:
            return error(db)
        written = 0 if lib.sqlite3_stmt_readonly(stmt) else lib.sqlite3_changes(db)
    finally:
        lib.sqlite3_finalize(stmt)
    rowid = lib.sqlite3_last_insert_rowid(db)
    return {"type": "ok", "response": {"type": "execute", "result": {
        "cols": cols, "rows": rows, "affected_row_count": written, "last_insert_rowid": str(rowid) if rowid else None,
        "replication_index": None, "rows_read": len(rows), "rows_written": written}}}


def error(db):
    return {"type": "error", "error": {"message": lib.sqlite3_errmsg(db).decode(),
                                       "code": CODES.get(lib.sqlite3_extended_errcode(db) & 0xFF, "SQLITE_ERROR")}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True  # a reply's headers and body go out without waiting for an ACK

    def reply(self, status, body, kind="application/json"):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        payload = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/v2/pipeline":
            return self.reply(404, "Not found: " + self.path, "text/plain")
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.reply(401, "Unauthorized: the Bearer token is not valid for this database", "text/plain")
        try:
            requests = json.loads(payload)["requests"]
        except (ValueError, KeyError, TypeError) as e:
            return self.reply(400, "Invalid pipeline request: " + str(e), "text/plain")
        db = P()
        lib.sqlite3_open(DATABASE.encode(), ctypes.byref(db))
        lib.sqlite3_busy_timeout(db, 5000)
        results = []
        try:
            for request in requests:
                kind = request.get("type")
                if kind == "execute":
                    results.append(execute(db, request["stmt"]["sql"]))
                elif kind == "close":
                    results.append({"type": "ok", "response": {"type": "close"}})
                else:
                    results.append({"type": "error", "error": {"message": "Unsupported request type: %s" % kind, "code": "UNSUPPORTED"}})
        finally:
            lib.sqlite3_close_v2(db)
        self.reply(200, json.dumps({"baton": None, "base_url": None, "results": results}, ensure_ascii=False))

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    PORT, DATABASE, TOKEN = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
