/*
 * A confirmation window that closes and passes two checkbox choices to the handler given to its
 * constructor; Cancel closes without calling that handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace
{
	public partial class TruncateValidationWindow : Window
	{
		public delegate void CompletedEventHandler(bool isRestartIdentity, bool isCascade);

		private event CompletedEventHandler Completed;

		public TruncateValidationWindow(CompletedEventHandler handler)
		{
			InitializeComponent();
			Completed = handler;
		}

			private void Cancel(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Confirm(object sender, RoutedEventArgs e)
		{
			Close();
			// An unchecked or indeterminate (null) checkbox is reported as false.
			Completed?.Invoke(RestartIdentity.IsChecked.GetValueOrDefault(), Cascade.IsChecked.GetValueOrDefault());
		}
	}
}
