/*
 * Applies the same ShadowMargin on all four sides of both the shadow card and the card, after the
 * markup's components are built.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public partial class GridJumpBar {
        internal const double ShadowMargin = 16;

        public GridJumpBar() {
            InitializeComponent();
            ShadowCard.Margin = new(ShadowMargin);
            Card.Margin = new(ShadowMargin);
        }
    }
}
