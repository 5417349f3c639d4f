/*
 * Control subclass with no added state or behavior.
 */
namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class RightMenuContainer : System.Windows.Controls.Control
    {
        public RightMenuContainer()
        {
        }
    }
}
