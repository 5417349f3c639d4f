# Stands in for a MongoDB server, which no registry here serves: MongoDB's wire protocol (OP_QUERY
# for libmongoc's first hello, OP_MSG for the rest) with only the commands the Mongo driver and the
# Mongo shell prelude send through Debian's libmongoc: hello/isMaster, ping, buildInfo,
# listDatabases, listCollections, find/getMore/killCursors, count, aggregate ($match, $sort, $skip,
# $limit, $count), insert, update ($set, $unset, $inc or a replacement), delete, drop, endSessions.
# Debian's python3-bson reads and writes the BSON; the documents are kept in memory, one list a
# collection, and filters ($eq $ne $gt $gte $lt $lte $in $nin $exists $and $or, dotted paths),
# sorts, projections and cursors are worked out here. No sessions or transactions are offered.
# Usage: /usr/bin/python3 server.py PORT   (listens on 127.0.0.1; Debian's python3 has bson)
import datetime
import itertools
import socketserver
import struct
import sys
import threading

import bson
from bson import Int64, ObjectId

OP_REPLY, OP_QUERY, OP_MSG = 1, 2004, 2013
lock = threading.Lock()
data = {}  # database -> collection -> [documents]
cursors = {}  # id -> (namespace, remaining documents)
cursor_ids = itertools.count(1)
ids = itertools.count(1)


class CommandError(Exception):
    def __init__(self, code, name, message):
        super().__init__(message)
        self.code, self.name = code, name


def rank(v):
    for i, kind in enumerate((type(None), (int, float), str, dict, list, bytes, ObjectId, bool, datetime.datetime)):
        if isinstance(v, kind) and not (kind == (int, float) and isinstance(v, bool)):
            return i
    return 9


def key(v):
    return (rank(v), v if rank(v) in (1, 2, 6, 7, 8) else str(v))


def lookup(doc, path):
    for part in path.split("."):
        if not isinstance(doc, dict) or part not in doc:
            return False, None
        doc = doc[part]
    return True, doc


def compare(op, have, found, want):
    if op == "$exists":
        return found == bool(want)
    if op in ("$eq", "$ne"):
        equal = have == want or (isinstance(have, list) and want in have)
        return equal if op == "$eq" else not equal
    if op in ("$in", "$nin"):
        inside = any(compare("$eq", have, found, w) for w in want)
        return inside if op == "$in" else not inside
    if not found or rank(have) != rank(want):
        return False
    a, b = key(have), key(want)
    return {"$gt": a > b, "$gte": a >= b, "$lt": a < b, "$lte": a <= b}[op]


def matches(doc, query):
    for field, want in (query or {}).items():
        if field in ("$and", "$or"):
            results = [matches(doc, q) for q in want]
            if not (all(results) if field == "$and" else any(results)):
                return False
            continue
        found, have = lookup(doc, field)
        tests = want.items() if isinstance(want, dict) and want and all(k.startswith("$") for k in want) else [("$eq", want)]
        for op, operand in tests:
            if op not in ("$eq", "$ne", "$gt", "$gte", "$lt", "$lte", "$in", "$nin", "$exists"):
                raise CommandError(2, "BadValue", "unknown operator: " + op)
            if not compare(op, have, found, operand):
                return False
    return True


def arrange(docs, sort=None, skip=0, limit=0, projection=None):
    for field, direction in reversed(list((sort or {}).items())):
        docs = sorted(docs, key=lambda d: key(lookup(d, field)[1]), reverse=direction < 0)
    docs = docs[skip or 0:]
    docs = docs[:abs(limit)] if limit else docs
    if projection:
        shown = {k for k, v in projection.items() if v}
        hidden = {k for k, v in projection.items() if not v}
        keep = (lambda k: k in shown or (k == "_id" and "_id" not in hidden)) if shown else (lambda k: k not in hidden)
        docs = [{k: v for k, v in d.items() if keep(k)} for d in docs]
    return docs


def cursor_reply(ns, docs, batch, first):
    size = batch if batch else 101
    cursor_id = 0
    if len(docs) > size:
        cursor_id = next(cursor_ids)
        cursors[cursor_id] = (ns, docs[size:])
    return {"cursor": {"id": Int64(cursor_id), "ns": ns, "firstBatch" if first else "nextBatch": docs[:size]}, "ok": 1.0}


def assign(doc, path, value, remove=False):
    *parents, last = path.split(".")
    for part in parents:
        doc = doc.setdefault(part, {})
    if remove:
        doc.pop(last, None)
    else:
        doc[last] = value


def modify(doc, change):
    if not any(k.startswith("$") for k in change):
        return dict(_id=doc["_id"], **{k: v for k, v in change.items() if k != "_id"})
    doc = bson.decode(bson.encode(doc))
    for op, fields in change.items():
        for path, value in fields.items():
            if op == "$set":
                assign(doc, path, value)
            elif op == "$unset":
                assign(doc, path, None, True)
            elif op == "$inc":
                assign(doc, path, (lookup(doc, path)[1] or 0) + value)
            else:
                raise CommandError(9, "FailedToParse", "Unknown modifier: %s" % op)
    return doc


def command(db, body):
    name = next(iter(body))
    arg = body[name]
    coll = data.get(db, {}).get(arg, []) if isinstance(arg, str) else []
    ns = "%s.%s" % (db, arg)
    if name.lower() in ("hello", "ismaster"):
        return {"helloOk": True, "isWritablePrimary" if name == "hello" else "ismaster": True,
                "maxBsonObjectSize": 16777216, "maxMessageSizeBytes": 48000000, "maxWriteBatchSize": 100000,
                "localTime": datetime.datetime.now(datetime.timezone.utc), "connectionId": next(ids),
                "minWireVersion": 0, "maxWireVersion": 13, "readOnly": False, "ok": 1.0}
    if name in ("ping", "endSessions"):
        return {"ok": 1.0}
    if name.lower() == "buildinfo":
        return {"version": "5.0.0", "versionArray": [5, 0, 0, 0], "maxBsonObjectSize": 16777216, "ok": 1.0}
    if name == "listDatabases":
        return {"databases": [{"name": n, "sizeOnDisk": len(bson.encode({"c": data[n]})), "empty": False} for n in sorted(data)],
                "totalSize": 0, "ok": 1.0}
    if name == "listCollections":
        infos = [{"name": n, "type": "collection", "options": {}, "info": {"readOnly": False}} for n in sorted(data.get(db, {}))]
        return cursor_reply(db + ".$cmd.listCollections", [i for i in infos if matches(i, body.get("filter"))], 0, True)
    if name == "find":
        docs = arrange([d for d in coll if matches(d, body.get("filter"))], body.get("sort"), body.get("skip"),
                       body.get("limit"), body.get("projection"))
        return cursor_reply(ns, docs, 0 if body.get("singleBatch") else body.get("batchSize"), True)
    if name == "getMore":
        if arg not in cursors:
            raise CommandError(43, "CursorNotFound", "cursor id %d not found" % arg)
        ns, docs = cursors.pop(arg)
        return cursor_reply(ns, docs, body.get("batchSize"), False)
    if name == "killCursors":
        return {"cursorsKilled": [c for c in body.get("cursors", []) if cursors.pop(c, None)], "ok": 1.0}
    if name == "count":
        return {"n": len(arrange([d for d in coll if matches(d, body.get("query"))], None, body.get("skip"), body.get("limit"))), "ok": 1.0}
    if name == "aggregate":
        docs = list(coll)
        for stage in body.get("pipeline", []):
            (op, spec), = stage.items()
            if op not in ("$match", "$sort", "$skip", "$limit", "$count"):
                raise CommandError(40324, "Location40324", "Unrecognized pipeline stage name: '%s'" % op)
            docs = ([d for d in docs if matches(d, spec)] if op == "$match" else arrange(docs, sort=spec) if op == "$sort"
                    else docs[spec:] if op == "$skip" else docs[:spec] if op == "$limit" else [{spec: len(docs)}] if docs else [])
        return cursor_reply(ns, docs, body.get("cursor", {}).get("batchSize"), True)
    if name == "insert":
        target, errors, n = data.setdefault(db, {}).setdefault(arg, []), [], 0
        for i, doc in enumerate(body.get("documents", [])):
            doc = doc if "_id" in doc else dict(_id=ObjectId(), **doc)
            if any(d["_id"] == doc["_id"] for d in target):
                errors.append({"index": i, "code": 11000, "errmsg": "E11000 duplicate key error collection: %s index: _id_ dup key: { _id: %r }" % (ns, doc["_id"])})
                if body.get("ordered", True):
                    break
                continue
            target.append(doc)
            n += 1
        return dict({"n": n, "ok": 1.0}, **({"writeErrors": errors} if errors else {}))
    if name == "update":
        n = changed = 0
        for u in body.get("updates", []):
            for i, doc in enumerate(coll):
                if matches(doc, u.get("q")):
                    new = modify(doc, u.get("u", {}))
                    n, changed, coll[i] = n + 1, changed + (new != doc), new
                    if not u.get("multi"):
                        break
        return {"n": n, "nModified": changed, "ok": 1.0}
    if name == "delete":
        n = 0
        for d in body.get("deletes", []):
            hits = [doc for doc in coll if matches(doc, d.get("q"))]
            for doc in hits[:1] if d.get("limit") == 1 else hits:
                coll.remove(doc)
                n += 1
        return {"n": n, "ok": 1.0}
    if name == "drop":
        if data.get(db, {}).pop(arg, None) is None:
            raise CommandError(26, "NamespaceNotFound", "ns not found")
        if not data[db]:
            data.pop(db)
        return {"ns": ns, "ok": 1.0}
    raise CommandError(59, "CommandNotFound", "no such command: '%s'" % name)


def run(db, body):
    try:
        with lock:
            return command(db, body)
    except CommandError as e:
        return {"ok": 0.0, "errmsg": str(e), "code": e.code, "codeName": e.name}


class Connection(socketserver.BaseRequestHandler):
    def read(self, n):
        chunks = b""
        while len(chunks) < n:
            chunk = self.request.recv(n - len(chunks))
            if not chunk:
                raise EOFError
            chunks += chunk
        return chunks

    def send(self, request_id, op, payload):
        self.request.sendall(struct.pack("<iiii", 16 + len(payload), next(ids), request_id, op) + payload)

    def handle(self):
        try:
            while True:
                length, request_id, _, op = struct.unpack("<iiii", self.read(16))
                message = self.read(length - 16)
                if op == OP_QUERY:
                    name_end = message.index(b"\0", 4)
                    db = message[4:name_end].decode().split(".")[0]
                    query = bson.decode_all(message[name_end + 9:])[0]
                    reply = run(db, query.get("$query", query))
                    self.send(request_id, OP_REPLY, struct.pack("<iqii", 0, 0, 0, 1) + bson.encode(reply))
                elif op == OP_MSG:
                    flags, = struct.unpack("<I", message[:4])
                    body, at, end = None, 4, len(message) - (4 if flags & 1 else 0)
                    sequences = {}
                    while at < end:
                        size, = struct.unpack("<i", message[at + 1:at + 5])
                        if message[at] == 0:
                            body, at = bson.decode(message[at + 1:at + 1 + size]), at + 1 + size
                        else:
                            name_end = message.index(b"\0", at + 5)
                            sequences[message[at + 5:name_end].decode()] = bson.decode_all(message[name_end + 1:at + 1 + size])
                            at += 1 + size
                    body.update(sequences)
                    reply = run(body.pop("$db", "admin"), body)
                    if not flags & 2:
                        self.send(request_id, OP_MSG, struct.pack("<IB", 0, 0) + bson.encode(reply))
        except (EOFError, ConnectionError):
            pass


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


Server(("127.0.0.1", int(sys.argv[1])), Connection).serve_forever()
