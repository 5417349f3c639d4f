using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// A folder of favourite queries as the favourites tree shows it: its subfolders (as sections)
    /// and its queries, in <see cref="Members"/>. The favourites folder's own queries form a group
    /// that can't be edited; a folder the user added stands apart (<see cref="IsUserGroup"/>) and
    /// may be out of reach (<see cref="IsAvailable"/>).
    /// </summary>
    public class FavoriteSection
    {
        /// <summary>The name shown for the group.</summary>
        public string Name { get; set; } = "";
        /// <summary>The folder's own name, which a move keeps.</summary>
        public string GroupName { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>Subfolders first (FavoriteSection), then queries (Query).</summary>
        public List<object> Members { get; set; } = new List<object>();
        public bool IsUserGroup { get; set; }
        public bool IsEditable { get; set; }
        public bool IsAvailable { get; set; } = true;
        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>A copy with its own member list (the members themselves are shared).</summary>
        public FavoriteSection Clone()
        {
            var copy = (FavoriteSection)MemberwiseClone();
            copy.Members = new List<object>(Members);
            return copy;
        }
    }
}
