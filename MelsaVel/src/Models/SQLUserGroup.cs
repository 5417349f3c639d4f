using System.Collections.ObjectModel;

namespace MelsaVel.Source.Models
{
    /// <summary>The users listed together under one name in the user manager.</summary>
    public class SQLUserGroup
    {
        public SQLUserGroup(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public ObservableCollection<SQLUser> Users { get; } = new ObservableCollection<SQLUser>();
    }
}
