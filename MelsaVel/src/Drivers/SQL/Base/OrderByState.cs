namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// How a table's rows are ordered when no order is asked for (SelectQuery's defaultOrderBy):
    /// by the primary key ascending or descending, or not at all.
    /// </summary>
    public enum OrderByState
    {
        ASC = 0,
        DESC = 1,
        Non = 2,
    }
}
