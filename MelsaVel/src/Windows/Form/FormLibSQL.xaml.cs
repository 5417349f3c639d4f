
/*
 * Edits a LibSQL connection in a WPF dialog with name, host and password boxes. BuildConnection
 * copies them into the given connection and fixes both the driver and database to LibSQL, since
 * there is no database box. A test disables the button, runs Init on a worker task, and waits for
 * the DatabaseConnect event to re-enable it. Each save path validates, builds, saves and flushes
 * credentials before closing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
	/// <summary>
	/// Interaction logic for FormLibSQL.xaml
	/// </summary>
	public partial class FormLibSQL : FormConnection
	{
		public Models.Connection conn
		{
			get; set;
		}

		/// <summary>
		/// Stamps LibSQL as the driver on the given connection before the controls are filled from
		/// it.
		/// </summary>
		public FormLibSQL(Models.Connection connection)
		{
			this.Title = string.Format(Localizer.Localized("Form_title"), Models.SQLDriver.PostgreSQL);

			this.conn = connection;
			this.conn.DriverName = "LibSQL";

			this.InitializeComponent();

			this.ConnectionName.Text = connection.Name;
			this.DatabaseHost.Text = connection.DatabaseHost;
			this.DatabasePassword.Password = connection.DatabasePassword;

			this.SetupConnectionTag(ConnectionTag, conn);
		}

		private void TestConnection(object sender, RoutedEventArgs e)
		{
			this.Validation();
			this.TestAsync();
		}

		/// <summary>
		/// Only DatabaseConnectHandler turns the button back on; the connection is shut down only
		/// if Init reports success.
		/// </summary>
		private async void TestAsync()
		{
			this.TestButton.IsEnabled = false;
			this.BuildConnection();

			DatabaseService database = this.TestService(this.conn);

			database.DatabaseConnect += this.DatabaseConnectHandler;

			await System.Threading.Tasks.Task.Run(async () =>
			{
				var res = await database.Init(false);

				if (res)
				{
					database.Shutdown();
				}
			});
		}

		private void DatabaseConnectHandler(bool ok)
		{
			// Marshals to the UI thread, because the event can be raised from the Task.Run worker.
			this.Dispatcher.Invoke(() =>
			{
				this.TestButton.IsEnabled = true;
				if (ok)
				{
					Alert.ShowInMain(Localizer.Localized("Connection_ok"), Localizer.Localized("MelsaVel"));
				}
			});
		}

		private void ConnectAndClose(object sender, RoutedEventArgs e)
		{
			this.Validation();
			this.BuildConnection();
			this.conn.Save();
			ConnectionService.FlushConnectionCredentialAsync(conn);
			WorkspaceWindow ws = new WorkspaceWindow();
			ws.Show();
			ws.AddConnection(this.conn);
			this.Close();
			this.FireConnectionReload(true);
		}

		/// <summary>
		/// Unlike ConnectAndClose, the reload fires with false and before Close.
		/// </summary>
		private void SaveAndClose(object sender, RoutedEventArgs e)
		{
			this.Validation();
			this.BuildConnection();
			this.conn.Save();
			ConnectionService.FlushConnectionCredentialAsync(conn);
			this.FireConnectionReload(false);
			this.Close();
		}

		private void BuildConnection()
		{
			this.conn.Name = this.ConnectionName.Text;
			this.ApplyConnectionTag(this.conn);
			this.conn.DatabaseHost = this.DatabaseHost.Text;
			this.conn.DatabasePassword = this.DatabasePassword.Password;
			
			this.conn.DriverName = "LibSQL";
			// The database name is always LibSQL, whatever the stored record held.
			this.conn.Database = "LibSQL";
		}

		private void DragWindow(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
				this.DragMove();
		}
		internal override bool ShouldWarningOnSameHosts()
		{
			return false;
		}
		internal override void ValidationCallback()
		{
			this.DatabaseHost.Text = "127.0.0.1";
		}
	}
}
