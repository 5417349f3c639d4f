/*
 * A TableContent subclass adding no behavior; it only forwards the database service.
 */
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
  public class QueryResultTableContent : TableContent
  {
    public QueryResultTableContent(DatabaseService databaseSv) : base(databaseSv)
    {

    }
  }
}
