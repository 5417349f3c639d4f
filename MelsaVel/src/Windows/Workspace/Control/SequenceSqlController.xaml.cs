/*
 * Hosts the SQL editor for a sequence's structure page, giving the database service to the editor
 * and its auto-completion and making the editor read-only.
 */
using System.Windows.Controls;
using MelsaVel.Source.Service;

#nullable enable
namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for SequenceSqlController.xaml
    /// </summary>

    public partial class SequenceSqlController : UserControl
	{
		public SequenceSqlController(DatabaseService databaseSv)
        {
			InitializeComponent();
			EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
			EditorController.QueryEditor.DatabaseSv = databaseSv;
			EditorController.QueryEditor.IsReadOnly = true;
		} 
	}
}
