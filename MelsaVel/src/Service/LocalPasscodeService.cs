/*
 * Locks every window that carries a passcode controller, and unlocks them on request, using the
 * passcode settings read from ConnectionService. A lock happens at load, when a one-shot timer
 * fires after deactivation, when reactivation comes later than the saved delay, or once an
 * already-open input prompt closes. DeactiveApplication records the time and starts the timer, and
 * ActivateApplication stops the timer and clears that state, so the two are meant to alternate.
 * ResetPasscode deletes every connection after two confirmations, then either saves a new passcode
 * or turns the passcode off.
 */
using System;
using System.Linq;
using System.Windows;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;
using System.Timers;
using System.Windows.Interop;

namespace MelsaVel.Source.Service
{
	public class LocalPasscodeService
	{
		/// <summary>
		/// Timestamp of the last deactivation, read as seconds when ActivateApplication compares it
		/// with the delay; -1 means none is recorded.
		/// </summary>
		private double DeactivatedAt = -1;

		/// <summary>
		/// One-shot timer running while the app is deactivated; null when none is running.
		/// </summary>
		private Timer AutoLockedTimer;

		/// <summary>
		/// The open unlock prompt whose close must re-lock, when one is open
		/// </summary>
		private AlertInputWindow PromptHoldingLock;

		public DateTime? DeactivatedTime
		{
			get
			{
				// Only a recorded timestamp counts, so the -1 sentinel yields null.
				if (DeactivatedAt > 0)
				{
					return MelsaVel.Source.Utils.DateTimeUtils.ConvertFromUnixTimestamp(DeactivatedAt);
				}
				return default(DateTime?);
			}
		}

		public bool IsDeactivated
		{
			get;
			private set;
		}

		public bool IsLocked
		{
			get;
			private set;
		}

		private bool IsEnabled => ConnectionService.IsPasscodeEnabled;

		public void ApplicationLoaded()
		{
			ConnectionService.InitPasscodeAsync();
			if (!IsEnabled)
			{
				return;
			}
			LockAllWindows();
		}

		public void DeactiveApplication()
		{
			if (!IsEnabled)
			{
				return;
			}
			DateTime dateTime = DateTime.Now;
			// StartTimer disposes any earlier timer first, so repeated deactivations leave just
			// one timer running.
			StartTimer();
			DeactivatedAt = MelsaVel.Source.Utils.DateTimeUtils.ConvertToUnixTimestamp(dateTime);
			IsDeactivated = true;
		}

		public void ActivateApplication()
		{
			if (!IsEnabled)
			{
				return;
			}
			// Stopping the timer first keeps it from locking after the app is already back in
			// front.
			EndTimer();
			// The delay is in milliseconds and is cut to whole seconds, so 1500 becomes 1. With a
			// 60000 delay, deactivating at 1000 and returning at 1061 gives 61 > 60 and locks, but
			// returning at 1060 does not.
			if (!IsLocked && IsDeactivated && DeactivatedAt > 0)
			{
				DateTime dateTime = DateTime.Now;
				int delaySeconds = ConnectionService.PasscodeDelay / 1000;
				if (MelsaVel.Source.Utils.DateTimeUtils.ConvertToUnixTimestamp(dateTime) - DeactivatedAt > delaySeconds)
				{
					LockAllWindows();
				}
			}
			// Cleared whether or not a lock happened, so the next reactivation needs a fresh
			// deactivation.
			IsDeactivated = false;
			DeactivatedAt = -1;
		}

		public void UnlockAllWindows()
		{
			foreach (Window item in Application.Current.Windows.OfType<Window>().ToList())
			{
				if (item.GetValue(LocalPasscodeHook.LocalPasscodeContainerProperty) is LocalPasscodeController localPasscodeController)
				{
					localPasscodeController.HidePasscode();
				}
			}
			IsLocked = false;
		}

		public void LockAllWindows()
		{
			// While an input prompt is open the lock is put off until it closes, and IsLocked
			// stays false until then.
			AlertInputWindow alertInputWindow = OpenInputPrompt();
			if (alertInputWindow != null)
			{
				LockWhenClosed(alertInputWindow);
				return;
			}
			// A snapshot is taken because closing owned windows changes
			// Application.Current.Windows during the loop.
			foreach (Window item in Application.Current.Windows.OfType<Window>().ToList())
			{
				if (!(item.GetValue(LocalPasscodeHook.LocalPasscodeContainerProperty) is LocalPasscodeController localPasscodeController))
				{
					continue;
				}
				// Owned windows are closed before the passcode view is shown over their owner.
				foreach (Window ownedWindow in item.OwnedWindows)
				{
					ownedWindow?.Close();
				}
				localPasscodeController.ShowPasscode();
			}
			IsLocked = true;
		}

		public bool Validate(string passcode)
		{
			// With the passcode off, any string is accepted.
			if (!IsEnabled)
			{
				return true;
			}
			return ConnectionService.Passcode == passcode;
		}

		public void TurnOnLocalPasscode(string passcode)
		{
			ConnectionService.SavePasscode(passcode);
		}

		public void TurnOffLocalPasscode()
		{
			// Saving null is how the passcode is switched off.
			ConnectionService.SavePasscode(null);
		}

		public void ChangeLocalPasscode(string passcode)
		{
			ConnectionService.SavePasscode(passcode);
		}

		public void ChangePasscodeDelay(int value)
		{
			ConnectionService.SavePasscodeDelay(value);
		}

		public bool ResetPasscode(Window owner)
		{
			// Either confirmation answered with anything but Yes returns false and changes
			// nothing.
			if (Alert.Show("If you want to reset Passcode. You need to delete all your connections.", "Warning", new AlertOption
			{
				Owner = owner,
				ButtonType = MessageBoxButton.YesNo,
				OkTitle = "Delete all connections",
				OkWidth = 140.0,
				NoTitle = "Cancel",
				NoButtonMargin = new Thickness(0.0, 0.0, 148.0, 0.0)
			}) != MessageBoxResult.Yes)
			{
				return false;
			}
			if (Alert.Show("Are you sure you want to delete all connections and reset passcode? This action cannot be undone", "Warning", new AlertOption
			{
				Owner = owner,
				ButtonType = MessageBoxButton.YesNo,
				OkTitle = "Confirm",
				NoTitle = "Cancel"
			}) != MessageBoxResult.Yes)
			{
				return false;
			}
			CloseAllWorkspaces();
			MCP.MCPConnectionResolver.KeepingTokenAccess(delegate
			{
				ConnectionService.CleanupAllConnectionAndGroups();
			});
			(bool, string) setupPasscodeResponse = new PasscodeSetupWindow
			{
				Owner = owner
			}.RequestPasscode();
			bool cancelled = setupPasscodeResponse.Item1;
			string passcode = setupPasscodeResponse.Item2;
			// A cancelled setup or an empty passcode turns the passcode off and unlocks the
			// windows. True is returned either way, because the connections are already gone.
			if (!cancelled && !string.IsNullOrEmpty(passcode))
			{
				App.LocalPasscode.ChangeLocalPasscode(passcode);
			}
			else
			{
				App.LocalPasscode.TurnOffLocalPasscode();
				App.LocalPasscode.UnlockAllWindows();
			}
			return true;
		}

		private void StartTimer()
		{
			EndTimer();
			int passcodeDelay = ConnectionService.PasscodeDelay;
			// A delay of 0 (locks at once, as ActivateApplication reads it) is no interval a Timer takes
			AutoLockedTimer = new Timer(Math.Max(passcodeDelay, 1));
			AutoLockedTimer.Elapsed += AutoLockApplication;
			// AutoReset false makes the timer fire only once.
			AutoLockedTimer.AutoReset = false;
			AutoLockedTimer.Enabled = true;
			AutoLockedTimer.Start();
		}

		private void EndTimer()
		{
			if (AutoLockedTimer != null)
			{
				AutoLockedTimer.Close();
				AutoLockedTimer.Dispose();
				AutoLockedTimer = null;
			}
		}

		private void AutoLockApplication(object sender, ElapsedEventArgs e)
		{
			// Elapsed is raised off the UI thread, so the lock is marshalled to the dispatcher.
			// EndTimer then disposes the timer that raised it.
			Application.Current.Dispatcher.Invoke(delegate
			{
				LockAllWindows();
				EndTimer();
			});
		}

		/// <summary>
		/// The open input prompt that has a window handle, when there is one
		/// </summary>
		private static AlertInputWindow OpenInputPrompt()
		{
			return Application.Current.Windows.OfType<AlertInputWindow>().FirstOrDefault((AlertInputWindow prompt) => new WindowInteropHelper(prompt).Handle != IntPtr.Zero);
		}

		/// <summary>
		/// Locks once the already-open prompt closes, when something else has not already locked
		/// </summary>
		/// <param name="prompt">Prompt to wait for</param>
		private void LockWhenClosed(AlertInputWindow prompt)
		{
			// Guards against a second Closed handler when the lock is requested again for the same
			// prompt.
			if (PromptHoldingLock == prompt)
			{
				return;
			}
			PromptHoldingLock = prompt;
			prompt.Closed += delegate
			{
				PromptHoldingLock = null;
				// Runs after the close has finished. It checks again because the passcode may have
				// been switched off, or the windows locked another way, in the meantime.
				Application.Current.Dispatcher.BeginInvoke(new Action(delegate
				{
					if (IsEnabled && !IsLocked)
					{
						LockAllWindows();
					}
				}));
			};
		}

		/// <summary>
		/// Closes every open workspace ahead of deleting all connections
		/// </summary>
		private void CloseAllWorkspaces()
		{
			foreach (WorkspaceWindow item in Application.Current.Windows.OfType<Window>().OfType<WorkspaceWindow>().ToList())
			{
				item.IsForceClosing = true;
				item.Close();
			}
		}
	}
}
