/*
 * Header for a workspace tab that shows a close icon matching the current theme and raises
 * MiddleMouseClick when the middle mouse button is released over it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for ItemTabHeader.xaml
    /// </summary>
    public partial class ItemTabHeader : UserControl
    {
        public ItemTabHeader()
		{
			InitializeComponent();
			// The theme name picks the icon file, so each theme needs a matching "close_" image
			// under Images.
			CloseButtonImage.Source = GetImage("close_" + AppDelegate.AppSetting.ThemeName);
			this.MouseUp += this.HeaderMouseUp;
		}

		private void HeaderMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (sender is ItemTabHeader)
			{
				// Only a middle-button release raises the event; other buttons are ignored here.
				if (e.ChangedButton == MouseButton.Middle)
				{
					if (MiddleMouseClick != null)
					{
						this.MiddleMouseClick(sender, e);
					}
				}
			}
		}

		private BitmapImage GetImage(string named)
		{
			return new BitmapImage(new Uri("/MelsaVel;component/Images/" + named + ".png", UriKind.Relative));
		}

		public event System.EventHandler MiddleMouseClick;
	}
}
