// The MongoDB shell prelude: run once in each V8 engine before user scripts (MongoScriptRuntime).
// Everything reaches the host through two delegates: __tp_exec(requestJson) returns
// {"ok":true,"v":value} or {"ok":false,"e":{"m":message,"c":code}} (MongoScriptHost.Handle), and
// __tp_print(line) records printed output. Values travel as MongoDB Extended JSON.
// DB, DBCollection and Cursor methods are written one per line as Type.prototype.name = so that
// shell_completion can list them.

// The host reads documents, filters, pipelines and options as Extended JSON text (RawJson);
// the other fields (op, db, collection, handle, ...) as plain values.
var __tp_texts = ["command", "document", "documents", "filter", "index", "keys", "operations", "options",
    "pipeline", "projection", "update"];

function __tp_call(request) {
    var sent = __tp_ejson(request);
    __tp_texts.concat(request.op === "cursorConfigure" ? ["value"] : []).forEach(function (key) {
        if (sent[key] !== null && sent[key] !== undefined)
            sent[key] = JSON.stringify(sent[key]);
    });
    var reply = JSON.parse(__tp_exec(JSON.stringify(sent)));
    if (!reply.ok) {
        var error = new Error(reply.e.m);
        error.code = reply.e.c;
        throw error;
    }
    return reply.v;
}

// BSON constructors: each keeps its Extended JSON form in $ejson.
function __tp_bson(name, ejson, text) {
    var value = Object.create(__tp_bson.prototype);
    Object.defineProperty(value, "$ejson", { value: ejson });
    Object.defineProperty(value, "$text", { value: text });
    Object.defineProperty(value, "$type", { value: name });
    return value;
}
__tp_bson.prototype.toString = function () { return this.$text; };
__tp_bson.prototype.toJSON = function () { return this.$ejson; };

function ObjectId(hex) {
    if (hex === undefined || hex === null)
        hex = __tp_call({ op: "newObjectId" });
    hex = String(hex);
    var value = __tp_bson("ObjectId", { "$oid": hex }, "ObjectId(\"" + hex + "\")");
    Object.defineProperty(value, "str", { value: hex, enumerable: false });
    return value;
}

function ISODate(text) {
    var date = text === undefined ? new Date() : new Date(text);
    if (isNaN(date.getTime()))
        throw new Error("Invalid ISODate: " + text);
    return date;
}

function NumberLong(value) {
    var text = String(value === undefined ? 0 : value);
    return __tp_bson("NumberLong", { "$numberLong": text }, "NumberLong(\"" + text + "\")");
}

function NumberInt(value) {
    var number = parseInt(value === undefined ? 0 : value, 10) | 0;
    return __tp_bson("NumberInt", { "$numberInt": String(number) }, "NumberInt(" + number + ")");
}

function NumberDecimal(value) {
    var text = String(value === undefined ? 0 : value);
    return __tp_bson("NumberDecimal", { "$numberDecimal": text }, "NumberDecimal(\"" + text + "\")");
}

function Timestamp(t, i) {
    t = t || 0;
    i = i || 0;
    return __tp_bson("Timestamp", { "$timestamp": { "t": t, "i": i } }, "Timestamp(" + t + ", " + i + ")");
}

function BinData(subtype, base64) {
    var hex = ("0" + Number(subtype).toString(16)).slice(-2);
    return __tp_bson("BinData", { "$binary": { "base64": String(base64), "subType": hex } },
        "BinData(" + subtype + ", \"" + base64 + "\")");
}

function HexData(subtype, hex) {
    return BinData(subtype, __tp_call({ op: "hexToBase64", hex: String(hex) }));
}

function __tp_uuid(tag, text) {
    var request = { op: "encodeUuid", tag: tag };
    if (text !== undefined)
        request.value = String(text);
    var encoded = __tp_call(request);
    var hex = ("0" + encoded.subtype.toString(16)).slice(-2);
    return __tp_bson(tag, { "$binary": { "base64": encoded.base64, "subType": hex } },
        tag + "(\"" + encoded.text + "\")");
}

function UUID(text) {
    return __tp_uuid("UUID", text);
}

function Code(code, scope) {
    var ejson = scope === undefined ? { "$code": String(code) } : { "$code": String(code), "$scope": scope };
    return __tp_bson("Code", ejson, "Code(" + JSON.stringify(String(code)) + ")");
}

function DBRef(collection, id, database) {
    var ref = { "$ref": collection, "$id": id };
    if (database !== undefined)
        ref["$db"] = database;
    return ref;
}

function MinKey() {
    return __tp_bson("MinKey", { "$minKey": 1 }, "MinKey");
}

function MaxKey() {
    return __tp_bson("MaxKey", { "$maxKey": 1 }, "MaxKey");
}

// Converts a script value to plain Extended JSON data (what JSON.stringify then writes).
function __tp_ejson(value) {
    if (value === null || value === undefined)
        return null;
    if (value instanceof __tp_bson)
        return __tp_ejson(value.$ejson);
    if (value instanceof Date)
        return { "$date": { "$numberLong": String(value.getTime()) } };
    if (value instanceof RegExp)
        return { "$regularExpression": { "pattern": value.source, "options": value.flags.replace(/[gyu]/g, "") } };
    if (value === MinKey || value === MaxKey)
        return __tp_ejson(value());
    if (typeof value === "function")
        return { "$code": String(value) };
    if (typeof value === "bigint")
        return { "$numberLong": value.toString() };
    if (typeof value === "number" && !isFinite(value))
        return { "$numberDouble": isNaN(value) ? "NaN" : (value > 0 ? "Infinity" : "-Infinity") };
    if (Array.isArray(value))
        return value.map(__tp_ejson);
    if (typeof value === "object") {
        var result = {};
        for (var key in value) {
            if (Object.prototype.hasOwnProperty.call(value, key) && value[key] !== undefined)
                result[key] = __tp_ejson(value[key]);
        }
        return result;
    }
    return value;
}

function tojson(value) {
    if (value === undefined)
        return "undefined";
    if (value instanceof Cursor)
        return tojson(value.toArray());
    return JSON.stringify(__tp_ejson(value), null, 2);
}

var EJSON = {
    stringify: function (value, replacer, space) { return JSON.stringify(__tp_ejson(value), replacer, space); },
    parse: function (text) { return JSON.parse(text); },
    serialize: function (value) { return __tp_ejson(value); },
    deserialize: function (value) { return value; }
};

function __tp_text(value) {
    if (typeof value === "string")
        return value;
    if (value instanceof __tp_bson)
        return value.toString();
    if (value instanceof Date)
        return value.toISOString();
    if (value !== null && typeof value === "object")
        return JSON.stringify(__tp_ejson(value));
    return String(value);
}

function print() {
    var parts = [];
    for (var i = 0; i < arguments.length; i++)
        parts.push(__tp_text(arguments[i]));
    __tp_print(parts.join(" "));
}

function printjson(value) {
    __tp_print(tojson(value));
}

var console = {
    log: print,
    info: print,
    warn: print,
    error: print
};

function sleep(ms) {
    __tp_call({ op: "sleep", ms: Number(ms) });
}

// Marks a plain result as a write so that __tp_classify reports affected rows.
function __tp_write(result) {
    Object.defineProperty(result, "__tp_write", { value: true });
    return result;
}

// ---- Cursor ----

function Cursor(request) {
    this.__request = request;
    this.__handle = __tp_call(request);
    this.__buffer = [];
    this.__done = false;
}

Cursor.prototype.__configure = function (key, value) {
    __tp_call({ op: "cursorConfigure", handle: this.__handle, key: key, value: value });
    return this;
};
Cursor.prototype.sort = function (sort) { return this.__configure("sort", sort); };
Cursor.prototype.projection = function (projection) { return this.__configure("projection", projection); };
Cursor.prototype.limit = function (count) { return this.__configure("limit", count); };
Cursor.prototype.skip = function (count) { return this.__configure("skip", count); };
Cursor.prototype.batchSize = function (count) { return this.__configure("batchSize", count); };
Cursor.prototype.hint = function (hint) { return this.__configure("hint", hint); };
Cursor.prototype.collation = function (collation) { return this.__configure("collation", collation); };
Cursor.prototype.maxTimeMS = function (ms) { return this.__configure("maxTimeMS", ms); };
Cursor.prototype.allowDiskUse = function (allow) { return this.__configure("allowDiskUse", allow === undefined ? true : allow); };
Cursor.prototype.pretty = function () { return this; };
Cursor.prototype.hasNext = function () {
    while (this.__buffer.length === 0 && !this.__done) {
        var page = __tp_call({ op: "cursorFetch", handle: this.__handle });
        this.__buffer = page.docs;
        this.__done = page.done;
    }
    return this.__buffer.length > 0;
};
Cursor.prototype.next = function () {
    if (!this.hasNext())
        throw new Error("There are no more documents in this cursor.");
    return this.__buffer.shift();
};
Cursor.prototype.tryNext = function () { return this.hasNext() ? this.__buffer.shift() : null; };
Cursor.prototype.toArray = function () {
    var documents = [];
    while (this.hasNext())
        documents.push(this.__buffer.shift());
    return documents;
};
Cursor.prototype.forEach = function (callback) {
    while (this.hasNext())
        callback(this.__buffer.shift());
};
Cursor.prototype.map = function (callback) { return this.toArray().map(callback); };
Cursor.prototype.count = function () { return __tp_call({ op: "cursorCount", handle: this.__handle }); };
Cursor.prototype.itcount = function () { return this.toArray().length; };
Cursor.prototype.size = function () { return this.count(); };
Cursor.prototype.explain = function (verbosity) {
    var request = { op: "cursorExplain", handle: this.__handle };
    if (typeof verbosity === "string")
        request.verbosity = verbosity;
    return __tp_call(request);
};
Cursor.prototype.close = function () {
    __tp_call({ op: "cursorClose", handle: this.__handle });
    this.__buffer = [];
    this.__done = true;
};

// ---- DBCollection ----

function DBCollection(database, name) {
    this.__db = database;
    this.__name = name;
}

DBCollection.prototype.__call = function (op, fields) {
    var request = fields || {};
    request.op = op;
    request.db = this.__db;
    request.collection = this.__name;
    return __tp_call(request);
};
DBCollection.prototype.getName = function () { return this.__name; };
DBCollection.prototype.getFullName = function () { return this.__db + "." + this.__name; };
DBCollection.prototype.toString = function () { return this.getFullName(); };
DBCollection.prototype.find = function (filter, projection) {
    return new Cursor({ op: "openCursor", kind: "find", db: this.__db, collection: this.__name,
        filter: filter || {}, projection: projection || null });
};
DBCollection.prototype.findOne = function (filter, projection) {
    var cursor = this.find(filter, projection).limit(1);
    var document = cursor.tryNext();
    cursor.close();
    return document;
};
DBCollection.prototype.aggregate = function (pipeline, options) {
    if (!Array.isArray(pipeline))
        pipeline = Array.prototype.slice.call(arguments);
    return new Cursor({ op: "openCursor", kind: "aggregate", db: this.__db, collection: this.__name,
        pipeline: pipeline, options: Array.isArray(arguments[0]) ? (options || null) : null });
};
DBCollection.prototype.countDocuments = function (filter) { return this.__call("countDocuments", { filter: filter || {} }); };
DBCollection.prototype.count = function (filter) { return this.countDocuments(filter); };
DBCollection.prototype.estimatedDocumentCount = function () { return this.__call("estimatedDocumentCount"); };
DBCollection.prototype.distinct = function (field, filter) { return this.__call("distinct", { field: String(field), filter: filter || {} }); };
DBCollection.prototype.insertOne = function (document) {
    var result = this.__call("insertOne", { document: document });
    return __tp_write({ acknowledged: true, insertedId: result.insertedIds[0] });
};
DBCollection.prototype.insertMany = function (documents) {
    var result = this.__call("insertMany", { documents: documents });
    return __tp_write({ acknowledged: true, insertedIds: result.insertedIds, insertedCount: result.insertedCount });
};
DBCollection.prototype.insert = function (documents) {
    return Array.isArray(documents) ? this.insertMany(documents) : this.insertOne(documents);
};
DBCollection.prototype.__update = function (op, filter, update, multi, options) {
    var result = this.__call(op, { filter: filter || {}, update: update, multi: multi, options: options || null });
    var written = { acknowledged: true, matchedCount: result.n || 0, modifiedCount: result.nModified || 0,
        upsertedCount: result.upserted ? result.upserted.length : 0 };
    if (result.upserted && result.upserted.length > 0)
        written.upsertedId = result.upserted[0]._id;
    return __tp_write(written);
};
DBCollection.prototype.updateOne = function (filter, update, options) { return this.__update("update", filter, update, false, options); };
DBCollection.prototype.updateMany = function (filter, update, options) { return this.__update("update", filter, update, true, options); };
DBCollection.prototype.replaceOne = function (filter, replacement, options) { return this.__update("replace", filter, replacement, false, options); };
DBCollection.prototype.__delete = function (filter, multi, options) {
    var result = this.__call("delete", { filter: filter || {}, multi: multi, options: options || null });
    return __tp_write({ acknowledged: true, deletedCount: result.n || 0 });
};
DBCollection.prototype.deleteOne = function (filter, options) { return this.__delete(filter, false, options); };
DBCollection.prototype.deleteMany = function (filter, options) { return this.__delete(filter, true, options); };
DBCollection.prototype.__findAndModify = function (filter, update, remove, options) {
    var result = this.__call("findAndModify", { filter: filter || {}, update: update === undefined ? null : update,
        remove: remove, options: options || null });
    return result.value === undefined ? null : result.value;
};
DBCollection.prototype.findOneAndUpdate = function (filter, update, options) { return this.__findAndModify(filter, update, false, options); };
DBCollection.prototype.findOneAndReplace = function (filter, replacement, options) { return this.__findAndModify(filter, replacement, false, options); };
DBCollection.prototype.findOneAndDelete = function (filter, options) { return this.__findAndModify(filter, undefined, true, options); };
DBCollection.prototype.bulkWrite = function (operations) {
    var result = this.__call("bulkWrite", { operations: operations });
    result.acknowledged = true;
    return __tp_write(result);
};
DBCollection.prototype.createIndex = function (keys, options) { return this.__call("createIndex", { keys: keys, options: options || null }); };
DBCollection.prototype.dropIndex = function (index) { return this.__call("dropIndex", { index: index }); };
DBCollection.prototype.dropIndexes = function () { return this.__call("dropIndex"); };
DBCollection.prototype.getIndexes = function () { return this.__call("listIndexes"); };
DBCollection.prototype.drop = function () { this.__call("dropCollection"); return true; };
DBCollection.prototype.renameCollection = function (target, dropTarget) {
    return this.__call("renameCollection", { target: String(target), dropTarget: dropTarget === true });
};
DBCollection.prototype.stats = function () { return this.__call("collectionStats"); };

// ---- DB ----
// db.name reaches a collection through a Proxy; names that DB methods or Object.prototype hold
// are reached with getCollection (shell_completion.IsPlainCollectionAccess).

function DB(name) {
    this.__name = name;
    return new Proxy(this, {
        get: function (target, key, receiver) {
            if (typeof key !== "string" || key in target || key.indexOf("__") === 0)
                return Reflect.get(target, key, receiver);
            return target.getCollection(key);
        }
    });
}

DB.prototype.getName = function () { return this.__name; };
DB.prototype.toString = function () { return this.__name; };
DB.prototype.getCollection = function (name) { return new DBCollection(this.__name, String(name)); };
DB.prototype.getCollectionNames = function () { return __tp_call({ op: "listCollections", db: this.__name }); };
DB.prototype.getSiblingDB = function (name) { return new DB(String(name)); };
DB.prototype.runCommand = function (command) {
    if (typeof command === "string") {
        var named = {};
        named[command] = 1;
        command = named;
    }
    return __tp_call({ op: "command", db: this.__name, command: command });
};
DB.prototype.adminCommand = function (command) { return this.getSiblingDB("admin").runCommand(command); };
DB.prototype.createCollection = function (name, options) {
    var command = { create: String(name) };
    for (var key in options || {})
        command[key] = options[key];
    return this.runCommand(command);
};
DB.prototype.dropDatabase = function () { return this.runCommand({ dropDatabase: 1 }); };
DB.prototype.stats = function () { return this.runCommand({ dbStats: 1 }); };
DB.prototype.getCollectionInfos = function (filter) {
    return this.runCommand({ listCollections: 1, filter: filter || {} }).cursor.firstBatch;
};
DB.prototype.aggregate = function (pipeline, options) {
    return new Cursor({ op: "openCursor", kind: "aggregate", db: this.__name, collection: "",
        pipeline: pipeline, options: options || null });
};

var db = new DB(__tp_call({ op: "currentDatabase" }));

function use(name) {
    __tp_call({ op: "useDatabase", db: String(name) });
    db = new DB(String(name));
    print("switched to db " + name);
}

function show(topic) {
    switch (String(topic).toLowerCase()) {
        case "dbs":
        case "databases":
            var listed = db.adminCommand({ listDatabases: 1 }).databases;
            return listed.map(function (entry) { return entry.name; });
        case "collections":
        case "tables":
            return db.getCollectionNames();
        default:
            throw new Error("Unknown show topic: " + topic);
    }
}

// Called by MongoScriptRuntime.Classify with a statement's value: returns the JSON description
// it reads (kind cursor/array/document/text), or "" when there is nothing to show.
function __tp_classify(value) {
    if (value === undefined)
        return "";
    if (value instanceof Cursor)
        return JSON.stringify({ kind: "cursor", handle: value.__handle });
    if (value instanceof DBCollection)
        return JSON.stringify({ kind: "text", text: value.getFullName() });
    if (value instanceof DB)
        return JSON.stringify({ kind: "text", text: value.getName() });
    if (Array.isArray(value))
        return JSON.stringify({ kind: "array", json: JSON.stringify(__tp_ejson(value)), texts: value.map(__tp_text) });
    if (value !== null && typeof value === "object" && !(value instanceof __tp_bson) && !(value instanceof Date) &&
        !(value instanceof RegExp))
        return JSON.stringify({ kind: "document", json: JSON.stringify(__tp_ejson(value)), write: value.__tp_write === true });
    return JSON.stringify({ kind: "text", text: __tp_text(value) });
}
