/*
 * Hosts a plain-text script editor that can be made read-only, inside a bordered box, with SQL
 * assistance and link detection turned off. The editor's chrome follows the theme: it is styled on
 * load and restyled on each theme change while the control is in the tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Highlighting;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Schedules
{
	internal sealed class BackupScriptEditor : Border
	{
		public EditorController Editor { get; } = new EditorController();

		public string Text
		{
			get
			{
				return Editor.QueryEditor.Text;
			}
			set
			{
				// Equal text skips SetText, so re-assigning the current value leaves the editor
				// untouched.
				if (Editor.QueryEditor.Text != value)
				{
					Editor.SetText(value);
				}
			}
		}

		public bool IsEditable
		{
			get
			{
				return !Editor.QueryEditor.IsReadOnly;
			}
			set
			{
				Editor.QueryEditor.IsReadOnly = !value;
			}
		}

		public bool IsEditing => Editor.QueryEditor.TextArea.IsKeyboardFocusWithin;

		public BackupScriptEditor()
		{
			Editor.EnableSqlIntelligence = false;
			var queryEditor = Editor.QueryEditor;
			queryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
			queryEditor.FontFamily = new FontFamily("Consolas");
			queryEditor.FontSize = 12.0;
			queryEditor.ShowLineNumbers = true;
			queryEditor.Options.EnableHyperlinks = false;
			queryEditor.Options.EnableEmailHyperlinks = false;
			Editor.Loaded += delegate
			{
				queryEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
				queryEditor.ApplyEditorChromeTheme();
			};
			Child = new BackupBoxView(Editor);
			BackupNestedScroll.Attach(queryEditor);
			// Subscribing on Loaded and removing on Unloaded keeps the theme event from holding
			// this control while it is out of the tree.
			Loaded += delegate
			{
				TPTheme.ThemeChanged += ThemeChanged;
			};
			Unloaded += delegate
			{
				TPTheme.ThemeChanged -= ThemeChanged;
			};
		}

		private void ThemeChanged(object sender, System.EventArgs args)
		{
			Editor.QueryEditor.ApplyEditorChromeTheme();
		}
	}
}
