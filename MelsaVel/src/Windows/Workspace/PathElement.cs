/*
 * Describes one entry in a displayed path: its name, whether it is the root or a folder, and a
 * logo size of 12 for the root and 10 otherwise.
 */
namespace MelsaVel.Source.Windows.Workspace {
    public class PathElement {
        public bool IsRoot { get; set; } = false;
        public bool IsFolder { get; set; } = false;
        public double LogoSize {
            get {
                if (IsRoot) {
                    return 12;
                } else {
                    return 10;
                }
            }
        }
        public string Name { get; set; } = "";
    };
}
