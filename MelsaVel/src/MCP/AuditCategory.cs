/*
 * Two enums for audit records: the category of an event and its outcome, with Denied and
 * RateLimited kept apart from Error.
 */
namespace MelsaVel.Source.MCP
{
    public enum AuditCategory
    {
        Auth,
        System,
        Query,
        Resource,
        MelsavelMCP
    }

    public enum AuditStatus
    {
        Success,
        Denied,
        RateLimited,
        Error
    }
}
