// Stands in for a ClickHouse server (its HTTP interface), which no registry here serves in a version
// the drivers can use (Debian's clickhouse-server is 18.16): a front over one session of npm's chdb,
// a current ClickHouse engine in-process, which does all the work (parsing, storage, formats).
// It serves what the two ClickHouse drivers send (HTTPClickHouseClient, and ClickHouse.Client under
// the ClickHouse.Ado stand-in): the query from the URL's `query` and/or the body (an insert's data
// follows it in the body), the database from `database` or X-ClickHouse-Database, the output format
// from `default_format` or X-ClickHouse-Format (TabSeparated when neither; a FORMAT in the query wins),
// parameters `param_*`, compressed bodies (Content-Encoding) and answers (`enable_http_compression`
// with Accept-Encoding), the users default (no password) and melsa (melsa-pass), and errors as
// ClickHouse answers them: ClickHouse's text, its code in X-ClickHouse-Exception-Code. Other URL
// settings are not applied.
// Usage: node server.js PORT DATA_FOLDER   (listens on 127.0.0.1; chdb is found through NODE_PATH)
const http = require("http");
const zlib = require("zlib");
const { createChdbConnection } = require("chdb/connection");

const [port, dataFolder] = process.argv.slice(2);
const chdb = createChdbConnection({ path: dataFolder });
const USERS = { default: "", melsa: "melsa-pass" };
// As a server has it, not clickhouse-local: a statement not starting with a keyword is no SELECT.
const version = chdb.command({ query: "SET implicit_select = 0" })
  .then(() => chdb.chdb.queryAsync("SELECT version()", { format: "TSVRaw" })).then(result => result.text().trim());
// The HTTP status ClickHouse answers these error codes with; 500 for the others.
const STATUS = { 516: 403, 62: 400, 27: 400, 53: 400, 456: 400, 46: 404, 47: 404, 60: 404, 81: 404 };
const DECODE = { gzip: zlib.gunzipSync, deflate: zlib.inflateSync, br: zlib.brotliDecompressSync };
const ENCODE = { gzip: zlib.createGzip, deflate: zlib.createDeflate, br: zlib.createBrotliCompress };
let session = version.catch(() => {}); // one session: each request's USE and query run before the next one's

function clickHouseError(code, text) {
  return Object.assign(new Error(text), { code });
}

function signIn(req, url) {
  const [basicUser, basicKey] = /^Basic /i.test(req.headers.authorization || "")
    ? Buffer.from(req.headers.authorization.slice(6), "base64").toString().split(/:(.*)/s) : [];
  const user = req.headers["x-clickhouse-user"] || url.searchParams.get("user") || basicUser || "default";
  const key = req.headers["x-clickhouse-key"] || url.searchParams.get("password") || basicKey || "";
  if (USERS[user] !== key) throw clickHouseError(516, `Code: 516. DB::Exception: ${user}: Authentication failed: password is incorrect, or there is no user with such name. (AUTHENTICATION_FAILED)`);
}

async function run(sql, database, format, params) {
  await chdb.command({ query: "USE `" + database.replace(/[\\`]/g, "\\$&") + "`" });
  return chdb.exec({ query: sql, query_params: params, clickhouse_settings: { default_format: format } });
}

async function answer(req, res, body) {
  const url = new URL(req.url, "http://127.0.0.1");
  signIn(req, url);
  const decode = DECODE[(req.headers["content-encoding"] || "").toLowerCase()];
  const text = (decode ? decode(body) : body).toString("utf8");
  const sql = url.searchParams.has("query") ? url.searchParams.get("query") + (text ? "\n" + text : "") : text;
  const database = url.searchParams.get("database") || req.headers["x-clickhouse-database"] || "default";
  const format = url.searchParams.get("default_format") || req.headers["x-clickhouse-format"] || "TabSeparated";
  const params = {};
  for (const [name, value] of url.searchParams) if (name.startsWith("param_")) params[name.slice(6)] = value;
  const result = await (session = session.catch(() => {}).then(() => run(sql, database, format, params)));
  const compressed = ["1", "true"].includes(url.searchParams.get("enable_http_compression"))
    && Object.keys(ENCODE).find(name => (req.headers["accept-encoding"] || "").includes(name));
  res.writeHead(200, {
    "Content-Type": "text/plain; charset=UTF-8", "X-ClickHouse-Query-Id": result.query_id,
    "X-ClickHouse-Summary": JSON.stringify(result.summary), ...(compressed ? { "Content-Encoding": compressed } : {}),
  });
  (compressed ? result.stream.pipe(ENCODE[compressed]()) : result.stream).pipe(res);
}

http.createServer((req, res) => {
  const chunks = [];
  req.on("data", chunk => chunks.push(chunk));
  req.on("end", () => answer(req, res, Buffer.concat(chunks)).catch(async error => {
    // chdb's own text ("Code: N. DB::Exception: ... (NAME)") is kept as the error's cause.
    const text = (error.cause || error).message;
    const code = Number((/^Code: (\d+)\./.exec(text) || [])[1] || error.code) || 1001;
    res.writeHead(STATUS[code] || 500, { "Content-Type": "text/plain; charset=UTF-8", "X-ClickHouse-Exception-Code": String(code) });
    res.end(`${text.trimEnd()} (version ${await version})\n`);
  }));
}).listen(Number(port), "127.0.0.1");
