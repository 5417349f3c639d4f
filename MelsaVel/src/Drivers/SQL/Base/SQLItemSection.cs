using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// A titled group of items a driver loads ("Tables", "Functions", ...).
    /// </summary>
    public class SQLItemSection
    {
        public SQLItemSection(string title)
        {
            Title = title;
        }

        public string Title { get; }
        public List<SQLItem> Members { get; set; } = new List<SQLItem>();
    }
}
