/*
 * Each public method writes one informational log line and passes its fields to Record. Record
 * stamps the entry with a new id and the current UTC time, then hands it to MCPAuditLogStorage on
 * a thread-pool task. Token events are stored under the System category with Success status. Tool
 * calls use MelsavelMCP with action "tool." plus the tool name, and resource reads use Resource
 * with "resource.read". Error text is cut to 256 characters in the raw field, and a failed store
 * write is only logged, never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Logs MCP token, tool and resource events and records them in the local audit store.
    /// </summary>
    public static class MCPAuditLogger
    {
        /// <summary>
        /// The log line shows "-" when the prefix is null, but tokenName is concatenated as given.
        /// </summary>
        public static void LogTokenCreated(Guid? tokenId, string tokenName, string tokenPrefix)
        {
            MelsaVel.Info("Token created: " + tokenName + " prefix=" + (tokenPrefix ?? "-"));
            Record(AuditCategory.System, "token.created", AuditStatus.Success, tokenId: tokenId,
                tokenName: tokenName, tokenPrefix: tokenPrefix);
        }

        public static void LogTokenRevoked(Guid? tokenId, string tokenName, string tokenPrefix)
        {
            MelsaVel.Info("Token revoked: " + tokenName + " prefix=" + (tokenPrefix ?? "-"));
            Record(AuditCategory.System, "token.revoked", AuditStatus.Success, tokenId: tokenId,
                tokenName: tokenName, tokenPrefix: tokenPrefix);
        }

        public static void LogTokenDeleted(Guid? tokenId, string tokenName, string tokenPrefix)
        {
            MelsaVel.Info("Token deleted: " + tokenName + " prefix=" + (tokenPrefix ?? "-"));
            Record(AuditCategory.System, "token.deleted", AuditStatus.Success, tokenId: tokenId,
                tokenName: tokenName, tokenPrefix: tokenPrefix);
        }

        /// <summary>
        /// Unlike the other methods, this one records both the connection id and the query text.
        /// </summary>
        public static void LogToolCalled(
            Guid? tokenId, string tokenName, string tokenPrefix, string clientAddress,
            string toolName, Guid? connectionId, string databaseName,
            string query, AuditStatus status, string errorMessage = null)
        {
            MelsaVel.Info("Tool: token=" + (tokenName ?? "-")
                + " prefix=" + (tokenPrefix ?? "-")
                + " client=" + (clientAddress ?? "-")
                + " tool=" + toolName
                + " connection=" + (connectionId.HasValue ? MCPUuid.Format(connectionId.Value) : "-")
                + " database=" + (databaseName ?? "-")
                + " status=" + status.RawValue());

            // For example, tool "run_query", database "sales" and a 300-character error give
            // "tool=run_query database=sales error=" followed by 256 characters and "...". An
            // empty database name is left out, but an empty error string still adds "error=".
            List<string> raw = new List<string> { "tool=" + toolName };
            if (!string.IsNullOrEmpty(databaseName)) raw.Add("database=" + databaseName);
            if (errorMessage != null) raw.Add("error=" + Truncate(errorMessage, 256));

            Record(
                AuditCategory.MelsavelMCP,
                "tool." + toolName,
                status,
                tokenId: tokenId,
                tokenName: tokenName,
                tokenPrefix: tokenPrefix,
                clientAddress: clientAddress,
                connectionId: connectionId,
                query: query,
                raw: string.Join(" ", raw));
        }

        /// <summary>
        /// A resource read records no connection id or query, and the URI is kept only inside the
        /// raw text.
        /// </summary>
        public static void LogResourceRead(
            Guid? tokenId, string tokenName, string tokenPrefix, string clientAddress,
            string uri, AuditStatus status, string errorMessage = null)
        {
            MelsaVel.Info("Resource: token=" + (tokenName ?? "-")
                + " prefix=" + (tokenPrefix ?? "-")
                + " client=" + (clientAddress ?? "-")
                + " uri=" + uri
                + " status=" + status.RawValue());

            List<string> raw = new List<string> { "uri=" + uri };
            if (errorMessage != null) raw.Add("error=" + Truncate(errorMessage, 256));

            Record(
                AuditCategory.Resource,
                "resource.read",
                status,
                tokenId: tokenId,
                tokenName: tokenName,
                tokenPrefix: tokenPrefix,
                clientAddress: clientAddress,
                raw: string.Join(" ", raw));
        }

        /// <summary>
        /// Writes the entry off the calling thread, so tool-call execution does not wait on disk I/O.
        /// </summary>
        private static void Record(
            AuditCategory category,
            string action,
            AuditStatus status,
            Guid? tokenId = null,
            string tokenName = null,
            string tokenPrefix = null,
            string clientAddress = null,
            Guid? connectionId = null,
            string query = null,
            string raw = null)
        {
            // The entry is built on the calling thread, so its Timestamp is the time of the call
            // and not the time of the later disk write.
            AuditEntry entry = new AuditEntry(
                id: Guid.NewGuid(),
                timestamp: DateTime.UtcNow,
                category: category,
                tokenId: tokenId,
                tokenName: tokenName,
                tokenPrefix: tokenPrefix,
                clientAddress: clientAddress,
                connectionId: connectionId,
                action: action,
                status: status.RawValue(),
                query: query,
                raw: raw);

            // The task is not awaited, so separate Record calls may reach AddEntry in any order,
            // since nothing here serializes them.
            Task.Run(() =>
            {
                try
                {
                    MCPAuditLogStorage.Shared.AddEntry(entry);
                }
                catch (Exception error)
                {
                    // The Notice call is wrapped as well, so a failure while reporting the error
                    // cannot escape the background task.
                    try { MelsaVel.Notice("Audit log write failed: " + error.Message); } catch { }
                }
            });
        }

        private static string Truncate(string text, int limit)
        {
            // A text of 300 characters with limit 256 returns 259 characters: the first 256
            // followed by "...". Text must not be null, which is why callers pass it only after a
            // null check.
            return text.Length <= limit ? text : text.Substring(0, limit) + "...";
        }
    }
}
