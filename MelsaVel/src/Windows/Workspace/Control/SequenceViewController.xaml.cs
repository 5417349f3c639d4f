/*
 * Builds the sequence form from its XAML; SequenceTab fills its text boxes and handles its button.
 */
using System.Windows.Controls;

#nullable enable
namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for SequenceViewController.xaml
    /// </summary>

    public partial class SequenceViewController : UserControl
    {
        public SequenceViewController()
        {
            InitializeComponent();
        }
    }
}
