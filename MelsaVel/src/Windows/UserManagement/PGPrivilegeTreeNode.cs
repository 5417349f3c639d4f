/*
 * Represents a schema, table or column as a node in a tree, with child nodes and expand and
 * selection flags. Key builds a string that identifies the node by its kind and its schema, table
 * and column path.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace MelsaVel.Source.Windows.UserManagement
{
    public class PGPrivilegeTreeNode
    {
        public enum NodeKind
        {
            Schema,
            Table,
            Column
        }

        public NodeKind Kind { get; set; }
        public string Name { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; } = null;
        public string Column { get; set; } = null;

        /// <summary>
        /// An ObservableCollection raises change notifications, so a bound tree view sees children
        /// that are added or removed.
        /// </summary>
        public ObservableCollection<PGPrivilegeTreeNode> Children { get; set; } = new ObservableCollection<PGPrivilegeTreeNode>();

        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }

        public PGPrivilegeTreeNode(NodeKind kind, string name, string schema, string table = null, string column = null)
        {
            Kind = kind; Name = name; Schema = schema; Table = table; Column = column;
        }

        public string Key
        {
            get
            {
                // The unit-separator control character joins the parts, so a table key "b" under
                // schema "a" stays distinct from one built from schema "a.b".
                const string SEP = "\u001F";
                
                switch (Kind)
                {
                    case NodeKind.Schema:
                        return string.Join(SEP, "schema", Schema);
                    
                    case NodeKind.Table:
                        // A null Table becomes an empty part, so the key still has three parts.
                        return string.Join(SEP, "table", Schema, Table ?? "");
                    
                    case NodeKind.Column:
                        return string.Join(SEP, "column", Schema, Table ?? "", Column ?? "");
                    
                    default:
                        // Reached only for a NodeKind value outside the three members, such as one
                        // cast from an integer.
                        return string.Empty;
                }
            }
        }
    }
}
