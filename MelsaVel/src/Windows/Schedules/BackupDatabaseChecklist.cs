/*
 * Shows a scrollable list of database checkboxes merged from the names a server reported and the
 * names already chosen, with an overlay for loading or error states. Setting ServerNames, Checked
 * or IsEditable rebuilds every row. Clicks on a checkbox or its row go through Toggle, which
 * updates the chosen list and reports a copy through OnChange. State drives only the overlay,
 * spinner and retry button, and the retry button calls OnRetry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Sync;

namespace MelsaVel.Source.Windows.Schedules
{
	internal sealed class BackupDatabaseChecklist : UserControl
	{
		private BackupChecklistState state = BackupChecklistState.Idle;

		/// <summary>
		/// Chosen names, kept in display order by Toggle; the Checked getter hands out this list
		/// itself.
		/// </summary>
		private List<string> checkedNames = new List<string>();

		private bool isEditable = true;

		/// <summary>
		/// Names reported by the server; null means none are known yet, so no row is marked
		/// missing.
		/// </summary>
		private List<string> serverNames;

		/// <summary>
		/// Row order from the last Rebuild, used by Toggle to sort the chosen names.
		/// </summary>
		private List<string> names = new List<string>();

		private readonly ScrollViewer scrollViewer = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Focusable = false
		};

		private readonly StackPanel rowsPanel = new StackPanel
		{
			Margin = new Thickness(0.0, 6.0, 0.0, 6.0)
		};

		private readonly Border overlay = new Border
		{
			Padding = new Thickness(8.0, 4.0, 8.0, 4.0)
		};

		private readonly BackupSpinner spinner = new BackupSpinner(14.0)
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
		};

		private readonly TextBlock messageLabel = new TextBlock
		{
			FontSize = 11.0,
			TextAlignment = TextAlignment.Center,
			TextWrapping = TextWrapping.Wrap,
			MaxHeight = 48.0,
			TextTrimming = TextTrimming.CharacterEllipsis
		};

		private readonly Button retryButton = new Button
		{
			Content = Localizer.Localized("Schedule_form_try_again"),
			FontSize = 11.0,
			Height = 22.0,
			Padding = new Thickness(10.0, 0.0, 10.0, 0.0),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
		};

		public Action<List<string>> OnChange
		{
			get;
			set;
		}

		public Action OnRetry
		{
			get;
			set;
		}

		public string ListLabel
		{
			get
			{
				return AutomationProperties.GetName(rowsPanel);
			}
			set
			{
				AutomationProperties.SetName(rowsPanel, value);
			}
		}

		public BackupChecklistState State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
				ShowState();
			}
		}

		public List<string> Checked
		{
			get
			{
				return checkedNames;
			}
			set
			{
				// Copies the input so later changes to the caller's list do not alter the
				// checklist.
				checkedNames = value.ToList();
				Rebuild();
			}
		}

		public List<string> ServerNames
		{
			get
			{
				return serverNames;
			}
			set
			{
				serverNames = ((value != null) ? value.ToList() : null);
				Rebuild();
			}
		}

		public bool IsEditable
		{
			get
			{
				return isEditable;
			}
			set
			{
				// Only a real change rebuilds, since each row fixes its IsEnabled when it is
				// created.
				if (isEditable != value)
				{
					isEditable = value;
					retryButton.IsEnabled = value;
					Rebuild();
				}
			}
		}

		public BackupDatabaseChecklist()
		{
			scrollViewer.Content = rowsPanel;
			BackupNestedScroll.Attach(scrollViewer);
			messageLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
			retryButton.Click += delegate
			{
				OnRetry?.Invoke();
			};
			StackPanel stackPanel = new StackPanel();
			stackPanel.Children.Add(spinner);
			stackPanel.Children.Add(messageLabel);
			stackPanel.Children.Add(retryButton);
			overlay.Child = stackPanel;
			overlay.HorizontalAlignment = HorizontalAlignment.Center;
			overlay.VerticalAlignment = VerticalAlignment.Center;
			overlay.Margin = new Thickness(12.0, 6.0, 12.0, 6.0);
			Grid grid = new Grid();
			grid.Children.Add(scrollViewer);
			grid.Children.Add(overlay);
			base.Content = grid;
			ListLabel = Localizer.Localized("Databases");
			ShowState();
		}

		private void ShowState()
		{
			spinner.Visibility = ((state.Kind == BackupChecklistKind.Loading) ? Visibility.Visible : Visibility.Collapsed);
			// Hidden rather than Collapsed keeps the list's layout space, so the grid keeps its
			// size while the overlay covers it.
			scrollViewer.Visibility = ((state.Kind == BackupChecklistKind.Idle) ? Visibility.Visible : Visibility.Hidden);
			switch (state.Kind)
			{
			case BackupChecklistKind.Idle:
				overlay.Visibility = Visibility.Collapsed;
				spinner.Stop();
				break;
			case BackupChecklistKind.Loading:
				overlay.Visibility = Visibility.Visible;
				spinner.Start();
				messageLabel.Text = Localizer.Localized("Schedule_form_connecting");
				retryButton.Visibility = Visibility.Collapsed;
				break;
			// Any other kind is a message state: it shows the state's text and offers retry only
			// when the state asks for it.
			default:
				overlay.Visibility = Visibility.Visible;
				spinner.Stop();
				messageLabel.Text = state.Text;
				retryButton.Visibility = ((!state.Retry) ? Visibility.Collapsed : Visibility.Visible);
				break;
			}
		}

		public void Check(string name)
		{
			// Adding an already chosen name does nothing and raises no OnChange.
			if (!checkedNames.Contains(name))
			{
				checkedNames.Add(name);
				Rebuild();
				OnChange?.Invoke(checkedNames.ToList());
			}
		}

		private void Rebuild()
		{
			// Server names come first in server order, then chosen names the server lacks, in
			// chosen order; e.g. server [a, b] and chosen [c, a] give rows a, b, c, with c marked
			// missing.
			List<string> list = ((serverNames != null) ? serverNames.ToList() : null) ?? new List<string>();
			foreach (string checkedName in checkedNames)
			{
				if (!list.Contains(checkedName))
				{
					list.Add(checkedName);
				}
			}
			names = list;
			rowsPanel.Children.Clear();
			for (int i = 0; i < names.Count; i++)
			{
				rowsPanel.Children.Add(MakeRow(names[i]));
			}
			ShowState();
		}

		private FrameworkElement MakeRow(string name)
		{
			// A row is missing only when server names are known and lack this name.
			bool missing = serverNames != null && !serverNames.Contains(name);
			CheckBox checkbox = new CheckBox
			{
				IsChecked = checkedNames.Contains(name),
				IsEnabled = isEditable,
				VerticalAlignment = VerticalAlignment.Center,
				FocusVisualStyle = null
			};
			AutomationProperties.SetName(checkbox, missing ? (name + ", " + Localizer.Localized("Schedule_form_not_found")) : name);
			checkbox.Click += delegate
			{
				Toggle(name, checkbox.IsChecked == true);
			};
			TextBlock textBlock = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(6.0, 0.0, 8.0, 0.0)
			};
			if (missing)
			{
				Run run = new Run(name)
				{
					TextDecorations = TextDecorations.Strikethrough
				};
				run.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextBrush");
				textBlock.Inlines.Add(run);
				Run run2 = new Run("  " + Localizer.Localized("Schedule_form_not_found"))
				{
					FontSize = 10.0
				};
				run2.SetResourceReference(TextElement.ForegroundProperty, "NoticeWarningColorBrush");
				textBlock.Inlines.Add(run2);
			}
			else
			{
				textBlock.Text = name;
				textBlock.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
			}
			DockPanel dockPanel = new DockPanel
			{
				Margin = new Thickness(8.0, 1.0, 0.0, 1.0),
				MinHeight = 18.0,
				Background = Brushes.Transparent
			};
			dockPanel.Children.Add(checkbox);
			dockPanel.Children.Add(textBlock);
			// Pressing anywhere on the row except the checkbox captures the mouse, so the whole
			// row acts as a click target; presses on the checkbox are left to its own Click.
			dockPanel.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs args)
			{
				if (!(args.OriginalSource is DependencyObject source) || !IsInside(source, checkbox))
				{
					if (checkbox.IsEnabled && dockPanel.CaptureMouse())
					{
						args.Handled = true;
					}
				}
			};
			dockPanel.MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs args)
			{
				if (dockPanel.IsMouseCaptured)
				{
					dockPanel.ReleaseMouseCapture();
					// The toggle happens only if the release lands inside the row, so dragging off
					// the row cancels it.
					if (checkbox.IsEnabled && new Rect(dockPanel.RenderSize).Contains(args.GetPosition(dockPanel)))
					{
						checkbox.IsChecked = checkbox.IsChecked != true;
						Toggle(name, checkbox.IsChecked == true);
					}
				}
			};
			return dockPanel;
		}

		private static bool IsInside(DependencyObject source, DependencyObject container)
		{
			// Walks up parents until it reaches the container or the root; visuals use the visual
			// tree, and other elements such as text runs use the logical tree.
			for (DependencyObject dependencyObject = source; dependencyObject != null; dependencyObject = ((!(dependencyObject is Visual) && !(dependencyObject is System.Windows.Media.Media3D.Visual3D)) ? LogicalTreeHelper.GetParent(dependencyObject) : VisualTreeHelper.GetParent(dependencyObject)))
			{
				if (dependencyObject == container)
				{
					return true;
				}
			}
			return false;
		}

		private void Toggle(string name, bool isOn)
		{
			// Ignored when not editable; the checkbox already shows its new state, so no Rebuild
			// is needed here.
			if (isEditable)
			{
				List<string> collection = checkedNames.ToList();
				if (isOn)
				{
					if (!collection.Contains(name))
					{
						collection.Add(name);
					}
				}
				else
				{
					collection.RemoveAll((string item) => item == name);
				}
				List<string> order = names;
				// Sorts the chosen names by row position, and names not in the rows sort as
				// position 0; with rows [a, b, c] and chosen [c], checking a gives [c, a], then
				// [a, c].
				checkedNames = collection.OrderBy((string item) => (order.IndexOf(item) >= 0) ? order.IndexOf(item) : 0).ToList();
				// Listeners get a copy, so they cannot change the internal list.
				OnChange?.Invoke(checkedNames.ToList());
			}
		}
	}
}
