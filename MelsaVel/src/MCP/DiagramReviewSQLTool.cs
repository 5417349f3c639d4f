/*
 * Declares the diagram_review_sql tool, handing its name, title and two flags to DiagramToolBase.
 */
namespace MelsaVel.Source.MCP;

public sealed class DiagramReviewSQLTool : DiagramToolBase
{
    public DiagramReviewSQLTool(): base("diagram_review_sql", "Review Diagram SQL", true, true)
    {

    }
}
