/*
 * Holds a schema name and an object name together, and both can be changed after construction.
 */
namespace MelsaVel.Source.Drivers.SQL.Base {
    public class QueryItem {
        public QueryItem(string schema, string name) {
            Schema = schema;
            Name = name;
        }
        public string Schema { get; set; }
        public string Name { get; set; }
    }
}
