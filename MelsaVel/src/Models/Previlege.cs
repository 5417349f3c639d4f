using System;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A privilege shown in the granted or available list of the user manager; two entries with
    /// the same name (in any case) are the same privilege.
    /// </summary>
    public class Previlege
    {
        public Previlege(string name, bool isSelected, bool isExpanded)
        {
            Name = name;
            IsSelected = isSelected;
            IsExpanded = isExpanded;
        }

        public string Name { get; set; }
        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Previlege other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "");
        }
    }
}
