// Writes Dialects.json, the SQL formatter's dialect data (embedded as MelsaVel.SqlFormatting.Dialects.json),
// from the dialects of the npm package sql-formatter 15.9.0 (MIT): npm install sql-formatter@15.9.0 && node Dialects.gen.js > Dialects.json
const sf = require("sql-formatter");
const names = ["sql","bigquery","clickhouse","duckdb","mariadb","mysql","plsql","postgresql","redshift","snowflake","sqlite","transactsql"];
const post = { bigquery: "Bigquery", mariadb: "MariaDBLike", mysql: "MariaDBLike", plsql: "Plsql", clickhouse: "Clickhouse" };
const quote = q => typeof q === "string" ? { Quote: q, Prefixes: [], RequirePrefix: false }
  : { Quote: q.quote, Prefixes: q.prefixes || [], RequirePrefix: !!q.requirePrefix };
const chars = c => c ? { First: c.first || "", Rest: c.rest || "", Dashes: !!c.dashes, AllowFirstCharNumber: !!c.allowFirstCharNumber } : null;
function keyStrategy(name, custom) {
  if (!custom.key) return "PreserveFull";
  if (name === "clickhouse") return "ClickHouseName";
  if (/slice\(1\)/.test(custom.key.toString())) return "DropFirst";
  throw new Error("unknown key transform in " + name + ": " + custom.key);
}
const dialects = names.map(name => {
  const d = sf[name], t = d.tokenizerOptions, f = d.formatOptions, p = t.paramTypes || {};
  if (!!t.postProcess !== !!post[name]) throw new Error("post processor of " + name);
  return {
    Name: name,
    Tokenizer: {
      ReservedSelect: t.reservedSelect, ReservedClauses: t.reservedClauses,
      ReservedSetOperations: t.reservedSetOperations, ReservedJoins: t.reservedJoins,
      ReservedKeywordPhrases: t.reservedKeywordPhrases || [], ReservedDataTypePhrases: t.reservedDataTypePhrases || [],
      ReservedKeywords: t.reservedKeywords, ReservedDataTypes: t.reservedDataTypes || [],
      ReservedFunctionNames: t.reservedFunctionNames,
      NestedBlockComments: !!t.nestedBlockComments, UnderscoresInNumbers: !!t.underscoresInNumbers,
      SupportsXor: !!t.supportsXor, OperatorKeyword: !!t.operatorKeyword,
      ExtraParens: t.extraParens || [],
      StringTypes: t.stringTypes.map(quote), IdentTypes: t.identTypes.map(quote),
      VariableTypes: (t.variableTypes || []).map(v => v.regex !== undefined ? { Regex: v.regex, Quote: null } : { Regex: null, Quote: quote(v) }),
      IdentChars: chars(t.identChars || {}), ParamChars: chars(t.paramChars),
      ParameterTypes: {
        Named: p.named || [], Quoted: p.quoted || [], Numbered: p.numbered || [], Positional: !!p.positional,
        Custom: (p.custom || []).map(c => ({ Regex: c.regex, KeyStrategy: keyStrategy(name, c) })),
      },
      LineCommentTypes: t.lineCommentTypes || ["--"], Operators: t.operators || [],
      PropertyAccessOperators: t.propertyAccessOperators || [],
      PostProcessor: post[name] || null,
    },
    Formatter: { AlwaysDenseOperators: f.alwaysDenseOperators || [], OnelineClauses: f.onelineClauses || [], TabularOnelineClauses: f.tabularOnelineClauses || [] },
  };
});
process.stdout.write(JSON.stringify({ Dialects: dialects }) + "\n");
