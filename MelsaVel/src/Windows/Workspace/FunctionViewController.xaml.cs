/*
 * Code-behind for a user control that only loads its markup, so everything it shows is defined
 * there.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// FunctionViewController.xaml 的交互逻辑
    /// </summary>
    public partial class FunctionViewController : UserControl
    {
        public FunctionViewController()
        {
            InitializeComponent();
        }
    }
}
