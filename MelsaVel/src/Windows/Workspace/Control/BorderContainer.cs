/*
 * Empty Border subclass with no added state or behavior.
 */
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class BorderContainer : Border
    {
        public BorderContainer()
        {
        }
    }
}
