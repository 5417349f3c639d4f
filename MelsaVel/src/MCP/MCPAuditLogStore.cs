/*
 * Turns audit categories and statuses into the strings kept in the log and back again, and defines
 * the types that carry log data. AuditEntry is an immutable record whose Status is already a
 * string (the logger passes status.RawValue()), while Category stays an enum. MCPAuditLogRow holds
 * a row as an ordered list of column/value pairs. Its lookups scan that list by exact column name,
 * and it builds its lowercase search text only once, on first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The strings persisted to the audit log for categories and statuses.
    /// </summary>
    public static class AuditEnumExtensions
    {
        /// <summary>
        /// Each of the five categories has a fixed persisted string, and any other enum value
        /// throws ArgumentOutOfRangeException instead of writing an unknown string.
        /// </summary>
        public static string RawValue(this AuditCategory c)
        {
            switch (c)
            {
                case AuditCategory.Auth: return "auth";
                case AuditCategory.System: return "system";
                case AuditCategory.Query: return "query";
                case AuditCategory.Resource: return "resource";
                case AuditCategory.MelsavelMCP: return "melsavel-mcp";
                default: throw new ArgumentOutOfRangeException(nameof(c), c, null);
            }
        }

        public static string RawValue(this AuditStatus s)
        {
            switch (s)
            {
                case AuditStatus.Success: return "success";
                case AuditStatus.Denied: return "denied";
                // The persisted form keeps its inner capital, so ParseAuditStatus only recognises
                // "rateLimited" spelled exactly this way.
                case AuditStatus.RateLimited: return "rateLimited";
                case AuditStatus.Error: return "error";
                default: throw new ArgumentOutOfRangeException(nameof(s), s, null);
            }
        }

        /// <summary>
        /// This is the inverse of RawValue. The match is exact and case-sensitive, so "Auth", an
        /// empty string or null all return null instead of a category.
        /// </summary>
        public static AuditCategory? ParseAuditCategory(string raw)
        {
            switch (raw)
            {
                case "auth": return AuditCategory.Auth;
                case "system": return AuditCategory.System;
                case "query": return AuditCategory.Query;
                case "resource": return AuditCategory.Resource;
                case "melsavel-mcp": return AuditCategory.MelsavelMCP;
                default: return null;
            }
        }

        public static AuditStatus? ParseAuditStatus(string raw)
        {
            switch (raw)
            {
                case "success": return AuditStatus.Success;
                case "denied": return AuditStatus.Denied;
                case "rateLimited": return AuditStatus.RateLimited;
                case "error": return AuditStatus.Error;
                default: return null;
            }
        }
    }

    /// <summary>
    /// One entry of the audit log, persisted in <see cref="MCPAuditLogStorage"/>.
    /// </summary>
    public sealed class AuditEntry
    {
        public AuditEntry(
            Guid id,
            DateTime timestamp,
            AuditCategory category,
            Guid? tokenId,
            string tokenName,
            string tokenPrefix,
            string clientAddress,
            Guid? connectionId,
            string action,
            string status,
            string query,
            string raw)
        {
            Id = id;
            Timestamp = timestamp;
            Category = category;
            TokenId = tokenId;
            TokenName = tokenName;
            TokenPrefix = tokenPrefix;
            ClientAddress = clientAddress;
            ConnectionId = connectionId;
            Action = action;
            Status = status;
            Query = query;
            Raw = raw;
        }

        public Guid Id { get; }
        public DateTime Timestamp { get; }
        public AuditCategory Category { get; }
        public Guid? TokenId { get; }
        public string TokenName { get; }
        public string TokenPrefix { get; }
        public string ClientAddress { get; }
        public Guid? ConnectionId { get; }
        public string Action { get; }
        public string Status { get; }
        public string Query { get; }
        public string Raw { get; }
    }

    public sealed class MCPAuditLogColumnValue
    {
        public MCPAuditLogColumnValue(string column, string value)
        {
            Column = column;
            Value = value;
        }

        public string Column { get; }
        public string Value { get; }
    }

    public sealed class MCPAuditLogRow
    {
        /// <summary>
        /// Holds the SearchableText result once it has been built, so later reads skip the join and
        /// lowercase.
        /// </summary>
        private string searchableText;

        public MCPAuditLogRow(IReadOnlyList<MCPAuditLogColumnValue> values)
        {
            Values = values;
        }

        public IReadOnlyList<MCPAuditLogColumnValue> Values { get; }

        /// <summary>
        /// Returns an empty string when there is no "id" column or when its value is null.
        /// </summary>
        public string Id => Value("id") ?? "";

        /// <summary>
        /// Null values are dropped, and the rest are joined with single spaces and then lowercased.
        /// For example, values "tool.run", null and "Denied" give "tool.run denied", so a search
        /// term must also be lowercased to match.
        /// </summary>
        public string SearchableText => searchableText ?? (searchableText = string.Join(" ", Values
            .Where(v => v.Value != null)
            .Select(v => v.Value)).ToLowerInvariant());

        /// <summary>
        /// Scans the columns in order with an ordinal, case-sensitive match. When a column name
        /// appears twice the first one wins, and a missing column gives null.
        /// </summary>
        public string Value(string column)
        {
            foreach (MCPAuditLogColumnValue item in Values)
            {
                if (string.Equals(item.Column, column, StringComparison.Ordinal)) return item.Value;
            }
            return null;
        }
    }
}
