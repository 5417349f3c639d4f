/*
 * Wires the AI vendor pages of the preferences window: GitHub Copilot device-code sign-in, the
 * Codex and Claude command-line vendors, adding and deleting extra vendors, and notifying every
 * open WorkspaceWindow about vendor changes. Sign-in for GitHub and Codex is tracked by one-shot
 * 30-second System.Timers.Timer instances whose Elapsed callbacks run off the UI thread and
 * marshal UI work through Dispatcher.BeginInvoke. Each vendor panel is rebuilt by a Reload method
 * that first resets controls to a neutral state and then fills them from the current selection and
 * fetched status. After every await, the handlers re-check which vendor is selected and drop
 * results that belong to a vendor no longer shown.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Diagnostics;
using System.Timers;
using System.Runtime.CompilerServices;
using GenerativeAI;
using GenerativeAI.Types;
using Newtonsoft.Json;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Service.AIChat.Service;
using MelsaVel.Source.Service.Github;
using MelsaVel.Source.Service.Github.Models;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class PreferencesWindow : System.Windows.Window, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Iterates a list copy of Application.Current.Windows, so the set of windows visited is
        /// fixed at the start of the loop; non-workspace windows are skipped.
        /// </summary>
        public void NotifyVendorAdded(string vendorId)
        {
            foreach (Window window in Application.Current.Windows.OfType<Window>().ToList<Window>())
            {
                WorkspaceWindow workspaceWindow = window as WorkspaceWindow;
                if (workspaceWindow != null)
                {
                    workspaceWindow.NotifyVendorAdded(vendorId);
                }
            }
        }

        /// <summary>
        /// Mirrors NotifyVendorAdded: each open WorkspaceWindow receives the deleted vendor id.
        /// </summary>
        public void NotifyVendorDeleted(string vendorId)
        {
            foreach (Window window in Application.Current.Windows.OfType<Window>().ToList<Window>())
            {
                WorkspaceWindow workspaceWindow = window as WorkspaceWindow;
                if (workspaceWindow != null)
                {
                    workspaceWindow.NotifyVendorDeleted(vendorId);
                }
            }
        }

        /// <summary>
        /// Guard helper: returns the selected vendor only when it is the Copilot vendor, otherwise
        /// null, so callers can bail out with a single null check.
        /// </summary>
        private AIVendorModel IsGithubVendorSelected()
        {
            AIVendorModel vendor = this.GetSelectedVendor();
            if (vendor != null && vendor.Id == AIVendorManager.CopilotVendor.Id)
                return vendor;
            return null;
        }

        /// <summary>
        /// Starts device-code sign-in: the returned code is stored in GithubDeviceCode, and the
        /// relayout then shows the user code and starts the polling timer. Any failure is shown to
        /// the user as an alert with the exception message.
        /// </summary>
        private async void OnConnectGithub(object sender, RoutedEventArgs e)
        {
            try
            {
                GithubDeviceCode = await GithubApi.DeviceCodeAsync();
                ReloadGithubVendorLayout();
            }
            catch (Exception e2)
            {
                Alert.Show(e2.Message, Localizer.Localized("Error"));
            }
        }

        /// <summary>
        /// Rebuilds the GitHub panel in three states: everything collapsed except the connect
        /// button (no Copilot selection or no key and no device code), connected (API key present),
        /// or waiting for authorization (device code present). Every call starts from the collapsed
        /// state, so state left over from an earlier call cannot persist.
        /// </summary>
        private void ReloadGithubVendorLayout()
        {
            this.GithubConnectLogoutBtn.Visibility = System.Windows.Visibility.Collapsed;
            this.UserCodeContainer.Visibility = System.Windows.Visibility.Collapsed;
            this.GithubNoteTbl.Visibility = System.Windows.Visibility.Collapsed;
            this.OpenLoginPageBtn.Visibility = System.Windows.Visibility.Collapsed;
            this.IndicatorContainer.Visibility = System.Windows.Visibility.Collapsed;
            this.GithubLoginCancelBtn.Visibility = System.Windows.Visibility.Collapsed;
            this.GithubDefaultModelCbb.Visibility = System.Windows.Visibility.Collapsed;
            this.GithubDefaultVendorChb.Visibility = System.Windows.Visibility.Collapsed;
            this.GithubConnectBtn.Visibility = System.Windows.Visibility.Visible;
            this.GithubStatusRow.Style = (Style)base.FindResource("PreferencesLastRowStyle");

            // Handlers are detached first and reattached only in the connected state, so repeated
            // reloads never stack duplicate subscriptions and checkbox changes are ignored while
            // not connected.
            this.GithubDefaultVendorChb.Checked -= VendorDefaultVendorChb_CheckedChange;
            this.GithubDefaultVendorChb.Unchecked -= VendorDefaultVendorChb_CheckedChange;

            AIVendorModel vendor = this.GetSelectedVendor();
            if (vendor == null)
                return;
            if (vendor.Id != AIVendorManager.CopilotVendor.Id)
                return;

            // A non-blank CurrentApiKey is what marks the account as connected; logout sets it to
            // "" to leave this state.
            if (!string.IsNullOrWhiteSpace(CurrentApiKey))
            {
                this.GithubConnectBtn.Visibility = System.Windows.Visibility.Collapsed;
                this.GithubStatusRow.Style = (Style)base.FindResource("PreferencesRowStyle");

                this.GithubConnectLogoutBtn.Visibility = System.Windows.Visibility.Visible;

                this.GithubDefaultModelCbb.Visibility = System.Windows.Visibility.Visible;

                this.GithubDefaultVendorChb.Visibility = System.Windows.Visibility.Visible;
                this.GithubDefaultVendorChb.Checked += VendorDefaultVendorChb_CheckedChange;
                this.GithubDefaultVendorChb.Unchecked += VendorDefaultVendorChb_CheckedChange;
            }
            else
            {
                GithubConnectBtn.IsEnabled = true;
                // A pending device code means sign-in is in progress; each reload in this state
                // restarts the 30-second poll.
                if (GithubDeviceCode != null)
                {
                    this.UserCodeTb.Text = GithubDeviceCode.user_code;

                    this.UserCodeContainer.Visibility = System.Windows.Visibility.Visible;
                    this.GithubNoteTbl.Visibility = System.Windows.Visibility.Visible;
                    this.OpenLoginPageBtn.Visibility = System.Windows.Visibility.Visible;
                    this.IndicatorContainer.Visibility = System.Windows.Visibility.Visible;
                    this.GithubLoginCancelBtn.Visibility = System.Windows.Visibility.Visible;

                    StartObserveLoginStatus();
                }
            }
        }

        /// <summary>
        /// Copies the user code only when Copilot is selected and a sign-in is pending; otherwise
        /// the click does nothing.
        /// </summary>
        private void GithubConnectUserCodeCopyClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsGithubVendorSelected();
            if (vendor != null && this.GithubDeviceCode != null)
            {
                SystemService.TrySaveToClipboard(this.GithubDeviceCode.user_code);
            }
        }

        /// <summary>
        /// Opens the verification address supplied with the device code, under the same guard as
        /// the copy button.
        /// </summary>
        private void GithubConnectOpenVerificationURL(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsGithubVendorSelected();
            if (vendor != null && this.GithubDeviceCode != null)
            {
                AppDelegate.OpenURL(this.GithubDeviceCode.verification_uri);
            }
        }

        /// <summary>
        /// Clearing the device code both hides the waiting panel on relayout and makes the next
        /// timer tick return early without rearming, which ends polling.
        /// </summary>
        private void GithubConnectCancelClick(object sender, RoutedEventArgs e)
        {
            GithubDeviceCode = null;
            ReloadGithubVendorLayout();
        }

        /// <summary>
        /// Closes any previous timer so reloads never leave two pollers running. AutoReset is
        /// false, so each timer fires once and OnRecheckGithubConnectStatus decides whether to arm
        /// a new one.
        /// </summary>
        private void StartObserveLoginStatus()
        {
            Observer?.Close();

            this.Observer = new System.Timers.Timer(30 * 1000);
            this.Observer.Elapsed += new System.Timers.ElapsedEventHandler(OnRecheckGithubConnectStatus);
            this.Observer.AutoReset = false;
            this.Observer.Enabled = true;
        }

        /// <summary>
        /// Runs on a timer thread. It stops silently if Copilot is no longer selected or the device
        /// code was cleared; otherwise it asks for an access token and either finishes sign-in or
        /// schedules another attempt 30 seconds later.
        /// </summary>
        private async void OnRecheckGithubConnectStatus(object sender, ElapsedEventArgs e)
        {
            AIVendorModel vendor = this.IsGithubVendorSelected();
            if (vendor == null)
                return;
            if (this.GithubDeviceCode == null)
                return;

            IGithubAccessTokenResponse response;
            try
            {
                response = await GithubApi.AccessTokenAsync(GithubDeviceCode.device_code);
            }
            catch (Exception)
            {
                // Network or API errors are treated as transient: polling continues with a fresh
                // timer rather than ending sign-in.
                StartObserveLoginStatus();
                return;
            }

            // Only a response whose type is "success" and whose object is a
            // GithubAccessTokenSuccessResponse finishes sign-in; any other response falls through
            // to rearm the timer.
            if (response.type == "success")
            {
                if (response is GithubAccessTokenSuccessResponse success)
                {
                    string apiKey = success.access_token;
                    // Selection is re-read after the await; if the user moved off Copilot
                    // meanwhile, the token is not saved and, because the method returns here,
                    // polling ends.
                    AIVendorModel vendorOnCompletion = this.GetSelectedVendor();
                    if (vendorOnCompletion != null && vendorOnCompletion.Id == AIVendorManager.CopilotVendor.Id) {
                        ConnectionService.SaveApiKey(vendorOnCompletion, apiKey);
                        // The key is saved on the timer thread, but the window state and layout
                        // are updated through the Dispatcher because WPF controls must be touched
                        // on the UI thread.
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            SetApiKey(apiKey);
                            ReloadGithubVendorLayout();
                            NotifyVendorApiKeyChange(vendorOnCompletion.Id);
                        }));
                    }
                    return;
                }
            }

            // Example: while the user has not yet approved the code, each tick gets a non-success
            // response and arms a new timer, so checks repeat every 30 seconds until success,
            // cancel or deselection.
            StartObserveLoginStatus();
        }

        /// <summary>
        /// Signs out of Copilot by clearing the cached internal token and its expiry, saving an
        /// empty API key and persisting the vendor. It then clears the in-window key so the
        /// relayout returns to the connect-button state, and notifies other windows.
        /// </summary>
        private void GithubConnectLogoutClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.GetSelectedVendor();
            if (vendor == null)
                return;
            if (vendor.Id != AIVendorManager.CopilotVendor.Id)
                return;
            vendor.InternalToken = "";
            vendor.InternalTokenExpiresAt = 0;
            ConnectionService.SaveApiKey(vendor, "");

            AIVendorManager.Instance.UpdateVendor(vendor);

            SetApiKey("");
            ReloadGithubVendorLayout();
            NotifyVendorApiKeyChange(vendor.Id);
        }

        /// <summary>
        /// Models are fetched only when the list is empty. After the fetch, the selection is
        /// checked again so defaults are never loaded into the panel of a vendor the user has since
        /// left.
        /// </summary>
        private async void GithubDefaultModelComboBox_DropDownOpened(object sender, EventArgs e)
        {
            AIVendorModel vendor = this.IsGithubVendorSelected();
            if (vendor == null)
            {
                return;
            }
            if (this.AIModels.Count == 0)
            {
                await this.FetchModelsAsync(vendor, false);

                AIVendorModel selectedVendorOnCompletion = this.IsGithubVendorSelected();
                if (selectedVendorOnCompletion != null && selectedVendorOnCompletion.Id == vendor.Id)
                {
                    this.LoadDefaultModels(selectedVendorOnCompletion);
                }
            }
        }

        /// <summary>
        /// Guard helper for the Codex vendor, same pattern as IsGithubVendorSelected.
        /// </summary>
        private AIVendorModel IsCodexVendorSelected()
        {
            AIVendorModel vendor = this.GetSelectedVendor();
            if (vendor != null && vendor.Id == AIVendorManager.CodexCliVendor.Id)
                return vendor;
            return null;
        }

        /// <summary>
        /// Puts the Codex panel into a "checking" state, fetches the CLI status and applies it. It
        /// returns true only when, compared with the previous completed check, the CLI has become
        /// installed or usable; callers use this to know a vendor-detail notification has already
        /// been sent. When expectedVendorId is given and the selection changed during the await,
        /// the result is discarded and false is returned.
        /// </summary>
        private async Task<bool> ReloadCodexVendorLayoutAsync(string expectedVendorId = "")
        {
            LastCodexStatus = null;
            this.CodexStatusTb.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "Checking_dots");
            CodexVersionTb.Text = "-";
            // The path box is not overwritten while it has keyboard focus, so a reload cannot
            // clobber text the user is typing.
            if (!CodexPathTextBox.IsKeyboardFocusWithin)
            {
                CodexPathTextBox.Text = this.IsCodexVendorSelected()?.Host ?? "";
            }
            // The spinner stays visible across the reload only when a login poll is active.
            SetCodexLoginIndicator(CodexLoginObserver != null);

            CodexDefaultModelCbb.IsEnabled = true;
            CodexDefaultVendorChb.IsEnabled = true;
            CodexSignInBtn.IsEnabled = false;
            CodexLogoutBtn.IsEnabled = false;
            CodexRefreshBtn.IsEnabled = false;
            CodexSelectBtn.IsEnabled = true;
            CodexInstallBtn.IsEnabled = true;

            try
            {
                AIVendorModel vendor = this.GetSelectedVendor();
                if (vendor == null)
                    return false;

                CodexCliStatus status = await CodexService.RefreshStatusAsync(vendor);
                // Stale check: a status fetched for a vendor the user has since left must not be
                // applied to the panel.
                if (!string.IsNullOrWhiteSpace(expectedVendorId) && this.GetSelectedVendor()?.Id != expectedVendorId)
                    return false;

                LastCodexStatus = status;
                this.CodexStatusTb.Text = FormatCodexStatus(status);
                this.CodexVersionTb.Text = status.IsInstalled && !string.IsNullOrWhiteSpace(status.Version) ? status.Version : "-";
                CodexPathTextBox.ToolTip = status.IsInstalled && !string.IsNullOrWhiteSpace(status.Path) ? status.Path : null;
                this.SetCodexInstallHelpVisibility(!status.IsInstalled);

                CodexDefaultModelCbb.IsEnabled = true;
                CodexDefaultVendorChb.IsEnabled = true;
                // Sign-in and logout are mutually exclusive and both require a usable CLI; for
                // example a usable, logged-in status enables logout only.
                CodexSignInBtn.IsEnabled = status.IsUsable && !status.IsLoggedIn;
                CodexLogoutBtn.IsEnabled = status.IsUsable && status.IsLoggedIn;
                CodexRefreshBtn.IsEnabled = true;
                CodexSelectBtn.IsEnabled = true;
                CodexInstallBtn.IsEnabled = true;
                CodexSignInBtn.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty,
                                                    status.IsLoggedIn ? "Signed_in" : "Pref_Sign_in_with_ChatGPT");
                // When the CLI is not usable, the default-vendor checkbox is reset to the stored
                // IsDefault value.
                if (!status.IsUsable)
                    CodexDefaultVendorChb.IsChecked = vendor.IsDefault;

                // Polling is pointless when there is no CLI or the user is already signed in, so
                // it stops in both cases.
                if (!status.IsInstalled)
                    this.StopObserveCodexLoginStatus();
                else if (status.IsLoggedIn)
                    this.StopObserveCodexLoginStatus();

                // Refresh the model list when the CLI becomes installed or usable;
                // the first completed check only establishes the baseline.
                if (!LastCodexStatusInitialized)
                {
                    LastCodexReloadWasInstalled = status.IsInstalled;
                    LastCodexReloadWasUsable = status.IsUsable;
                    LastCodexStatusInitialized = true;
                    return false;
                }
                // Example: previous check installed=false, usable=false; this check
                // installed=true, usable=false gives true. Two consecutive checks both installed
                // and usable give false.
                bool gainedUsability = (!LastCodexReloadWasInstalled && status.IsInstalled) ||
                                       (!LastCodexReloadWasUsable && status.IsUsable);
                LastCodexReloadWasInstalled = status.IsInstalled;
                LastCodexReloadWasUsable = status.IsUsable;
                if (gainedUsability)
                {
                    // A cached fallback list is dropped so that it gets fetched again.
                    if (CodexService.CachedModelCatalogUsesFallback)
                    {
                        // Clearing the list and the loaded flag makes the next drop-down open
                        // fetch a real catalog instead of reusing the fallback.
                        IsAIModelLoaded = false;
                        AIModels.Clear();
                    }
                    NotifyVendorDetailChange(vendor.Id);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // On any failure the panel shows "Unavailable", offers install help and keeps
                // Refresh enabled so the user can retry. Sign-in and logout stay disabled, and
                // polling stops.
                this.CodexStatusTb.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "Unavailable");
                CodexDefaultModelCbb.IsEnabled = true;
                CodexDefaultVendorChb.IsEnabled = true;
                CodexSignInBtn.IsEnabled = false;
                CodexLogoutBtn.IsEnabled = false;
                CodexRefreshBtn.IsEnabled = true;
                CodexSelectBtn.IsEnabled = true;
                CodexInstallBtn.IsEnabled = true;
                SetCodexInstallHelpVisibility(true);
                StopObserveCodexLoginStatus();
                return false;
            }
        }

        /// <summary>
        /// Maps the CLI status code to localized text. Both "not_found" and "not_executable" read
        /// as not found, and so does any other code when the CLI is not installed. Remaining cases
        /// show the raw StatusText, or "Unavailable" when that is blank.
        /// </summary>
        private static string FormatCodexStatus(CodexCliStatus status)
        {
            if (status.StatusCode == "logged_in")
                return FormatCodexLoggedInStatus(status);

            if (status.StatusCode == "not_logged_in")
                return Localizer.Localized("Codex_status_not_logged_in");

            if (status.StatusCode == "installed")
                return Localizer.Localized("Codex_status_installed");

            if (status.StatusCode == "app_server_unavailable")
                return Localizer.Localized("Codex_status_app_server_unavailable");

            if (status.StatusCode == "not_found" || status.StatusCode == "not_executable")
                return Localizer.Localized("Codex_CLI_not_found");

            if (!status.IsInstalled)
                return Localizer.Localized("Codex_CLI_not_found");

            return string.IsNullOrWhiteSpace(status.StatusText) ? Localizer.Localized("Unavailable") : status.StatusText;
        }

        /// <summary>
        /// Auth modes are compared case-insensitively; for example mode "ChatGPT" with plan "Plus"
        /// formats "Plus" into the plan-specific string, while an unrecognized mode gets the
        /// generic logged-in text.
        /// </summary>
        private static string FormatCodexLoggedInStatus(CodexCliStatus status)
        {
            if (string.Equals(status.AuthMode, "chatgpt", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(status.PlanType))
                    return string.Format(Localizer.Localized("Codex_logged_in_using_chatgpt_plan"), status.PlanType);
                return Localizer.Localized("Codex_logged_in_using_chatgpt");
            }

            if (string.Equals(status.AuthMode, "apikey", StringComparison.OrdinalIgnoreCase))
                return Localizer.Localized("Codex_logged_in_using_api_key");

            return Localizer.Localized("Codex_logged_in");
        }

        /// <summary>
        /// Collapsed removes the help block from layout entirely when it is not needed.
        /// </summary>
        private void SetCodexInstallHelpVisibility(bool visible)
        {
            this.CodexInstallHelp.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the indicator's space reserved, so the row does not
        /// shift when polling starts or stops.
        /// </summary>
        private void SetCodexLoginIndicator(bool visible)
        {
            this.CodexLoginIndicator.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Starts ChatGPT sign-in through the CLI, opens the returned auth address with the shell
        /// when one is given, then polls until the status shows logged in. The button is disabled
        /// only while the start call runs; on failure it is re-enabled and any poll is stopped.
        /// </summary>
        private async void CodexSignInClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor == null)
                return;

            try
            {
                this.CodexSignInBtn.IsEnabled = false;
                CodexCliLoginResult result = await CodexService.StartChatGptLoginAsync(vendor);
                if (!string.IsNullOrWhiteSpace(result.AuthUrl))
                {
                    Process.Start(new ProcessStartInfo { FileName = result.AuthUrl, UseShellExecute = true });
                }
                this.StartObserveCodexLoginStatus(vendor);
                this.CodexSignInBtn.IsEnabled = true;
            }
            catch
            {
                this.CodexSignInBtn.IsEnabled = true;
                this.StopObserveCodexLoginStatus();
            }
        }

        /// <summary>
        /// Polling stops before logout so a pending tick cannot apply a pre-logout status
        /// afterwards; the panel is then reloaded for this vendor. On failure only the logout
        /// button is re-enabled.
        /// </summary>
        private async void CodexLogoutClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor == null)
                return;

            try
            {
                this.StopObserveCodexLoginStatus();
                this.CodexLogoutBtn.IsEnabled = false;
                await CodexService.LogoutAsync(vendor);
                await this.ReloadCodexVendorLayoutAsync(vendor.Id);
            }
            catch
            {
                this.CodexLogoutBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears the cached executable lookup and the fallback-catalog retry flag before
        /// reloading, so the check looks for the CLI afresh.
        /// </summary>
        private async void CodexRefreshClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor != null)
            {
                CodexService.ResetExecutableCache();
                CodexService.ResetFallbackCatalogRefreshAttempt();
                await this.ReloadCodexVendorLayoutAsync(vendor.Id);
            }
        }

        /// <summary>
        /// The dialog offers three filters: the Codex CLI file names, any .exe/.cmd/.bat, and all
        /// files. A confirmed choice is shown in the path box and applied immediately.
        /// </summary>
        private async void CodexSelectClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor == null)
                return;

            String codexCliFilter = Localizer.Localized("Codex_CLI");
            String executableFilter = Localizer.Localized("Executable_files");
            String allFilesFilter = Localizer.Localized("All_files");
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = codexCliFilter + "|codex.exe;codex.cmd;codex.bat"
                       + "|" + executableFilter + "|*.exe;*.cmd;*.bat"
                       + "|" + allFilesFilter + "|*.*",
                Title = Localizer.Localized("Select_Codex_CLI")
            };

            if (dialog.ShowDialog() == true)
            {
                this.CodexPathTextBox.Text = dialog.FileName;
                await this.SetCodexPathAsync(vendor, dialog.FileName);
            }
        }

        /// <summary>
        /// Applies a new CLI path. The trimmed text is compared ordinally to the stored Host (null
        /// treated as ""), and an unchanged path does nothing, so Enter followed by focus loss
        /// applies it only once.
        /// </summary>
        private async Task SetCodexPathAsync(AIVendorModel vendor, string path)
        {
            path = path.Trim();
            if (string.Equals(vendor.Host ?? "", path, StringComparison.Ordinal))
                return;

            StopObserveCodexLoginStatus();
            // Captured before the reload, because the reload overwrites
            // LastCodexReloadWasInstalled.
            bool wasAlreadyInstalled = LastCodexReloadWasInstalled;

            vendor.Host = path;
            CodexService.ResetExecutableCache();
            CodexService.InvalidateModelCatalog();
            AIVendorManager.Instance.UpdateVendor(vendor);
            // Example: the old path worked and the new one also works, so the reload returns false
            // and the notification below is sent. If the old path did not work and the new one
            // does, the reload returns true and has already notified.
            bool gainedUsabilityAfterPathChange = await this.ReloadCodexVendorLayoutAsync(vendor.Id);
            // The model catalog was invalidated, so notify even when the installed status is unchanged.
            if (wasAlreadyInstalled && !gainedUsabilityAfterPathChange)
                NotifyVendorDetailChange(vendor.Id);
        }

        /// <summary>
        /// Return commits the typed path; marking the key handled stops further processing of that
        /// key press.
        /// </summary>
        private async void CodexPathTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor != null)
            {
                e.Handled = true;
                await this.SetCodexPathAsync(vendor, CodexPathTextBox.Text);
            }
        }

        /// <summary>
        /// Losing focus also commits, so a path typed without pressing Return is still applied.
        /// </summary>
        private async void CodexPathTextBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor != null)
                await this.SetCodexPathAsync(vendor, CodexPathTextBox.Text);
        }

        private void CodexInstallClick(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://learn.chatgpt.com/docs/codex/cli");
        }

        /// <summary>
        /// Arms a one-shot 30-second timer whose callback captures this vendor, and records the
        /// start time used for the five-minute limit. Any earlier observer is stopped first.
        /// </summary>
        private void StartObserveCodexLoginStatus(AIVendorModel vendor)
        {
            this.StopObserveCodexLoginStatus();

            this.CodexLoginObserveStartedAt = DateTime.UtcNow;
            this.CodexLoginObserver = new System.Timers.Timer(30 * 1000);
            this.CodexLoginObserver.Elapsed += (timerSender, timerArgs) => this.OnRecheckCodexLoginStatus(vendor);
            this.CodexLoginObserver.AutoReset = false;
            this.CodexLoginObserver.Enabled = true;
            this.SetCodexLoginIndicator(true);
        }

        /// <summary>
        /// The indicator is hidden even when no timer exists. Resetting the start time to MinValue
        /// marks that no poll is in progress.
        /// </summary>
        private void StopObserveCodexLoginStatus()
        {
            this.SetCodexLoginIndicator(false);

            if (this.CodexLoginObserver == null)
                return;

            this.CodexLoginObserver.Stop();
            this.CodexLoginObserver.Dispose();
            this.CodexLoginObserver = null;
            this.CodexLoginObserveStartedAt = DateTime.MinValue;
        }

        /// <summary>
        /// Timer callback for Codex sign-in, run off the UI thread. After five minutes since
        /// polling started it gives up and reloads; otherwise it fetches status and, on the UI
        /// thread, reloads and either stops or rearms the same timer.
        /// </summary>
        private async void OnRecheckCodexLoginStatus(AIVendorModel vendor)
        {
            try
            {
                string vendorId = vendor.Id;
                // Example: with 30-second ticks, each rearmed only after a reload, the check
                // reaches 300 seconds on roughly the tenth tick.
                if (DateTime.UtcNow.Subtract(this.CodexLoginObserveStartedAt).TotalSeconds >= 5 * 60)
                {
                    this.Dispatcher.BeginInvoke(new Func<Task>(async () =>
                    {
                        this.StopObserveCodexLoginStatus();
                        AIVendorModel current = this.IsCodexVendorSelected();
                        if (current != null && current.Id == vendorId)
                        {
                            await this.ReloadCodexVendorLayoutAsync(vendorId);
                        }
                    })); return;
                }

                CodexCliStatus status = await CodexService.RefreshStatusAsync(vendor);
                // Status is fetched on the timer thread; the selection check, reload and timer
                // decisions run on the UI thread.
                this.Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    AIVendorModel current = this.IsCodexVendorSelected();
                    if (current == null || current.Id != vendorId)
                    {
                        this.StopObserveCodexLoginStatus();
                        return;
                    }

                    // Decided from this tick's status before the reload, which fetches status
                    // again and may itself stop the observer.
                    bool shouldStopAfterUpdate = !status.IsInstalled || status.IsLoggedIn || !status.IsUsable;
                    await this.ReloadCodexVendorLayoutAsync(vendorId);
                    if (shouldStopAfterUpdate)
                    {
                        this.StopObserveCodexLoginStatus();
                    }
                    else if (this.CodexLoginObserver != null)
                    {
                        // Start rearms the one-shot timer. The null check covers the reload having
                        // already stopped and disposed the observer.
                        this.CodexLoginObserver.Start();
                    }
                }));
            }
            catch
            {
                // Any failure ends polling and, if the same vendor is still shown, refreshes its
                // panel from a new status check.
                this.Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    this.StopObserveCodexLoginStatus();
                    AIVendorModel current = this.IsCodexVendorSelected();
                    if (current != null && current.Id == vendor.Id)
                        await this.ReloadCodexVendorLayoutAsync(vendor.Id);
                }));
            }
        }

        /// <summary>
        /// Skips the fetch when the combo box is disabled, Codex is not selected, a load for this
        /// vendor is already running, or a real (non-fallback) catalog is already loaded. A
        /// fallback list is therefore refetched on each open.
        /// </summary>
        private async void CodexDefaultModelComboBox_DropDownOpened(object sender, EventArgs e)
        {
            if (!this.CodexDefaultModelCbb.IsEnabled)
                return;

            AIVendorModel vendor = this.IsCodexVendorSelected();
            if (vendor == null)
                return;

            if (this.Loadings.Contains(vendor.Id))
                return;

            if (this.AIModels.Count > 0 && this.IsAIModelLoaded && !CodexService.CachedModelCatalogUsesFallback)
                return;

            await this.FetchModelsAsync(vendor, true);

            AIVendorModel selectedVendorOnCompletion = this.IsCodexVendorSelected();
            if (selectedVendorOnCompletion != null && selectedVendorOnCompletion.Id == vendor.Id)
            {
                this.LoadDefaultModels(selectedVendorOnCompletion);
            }
        }

        /// <summary>
        /// Guard helper for the Claude vendor, same pattern as the other IsXVendorSelected methods.
        /// </summary>
        private AIVendorModel IsClaudeVendorSelected()
        {
            AIVendorModel vendor = this.GetSelectedVendor();
            if (vendor != null && vendor.Id == AIVendorManager.ClaudeCliVendor.Id)
                return vendor;
            return null;
        }

        /// <summary>
        /// Rebuilds the Claude panel. While a login is running the "waiting for authorization" text
        /// is kept instead of "checking". Buttons stay disabled when the vendor is not selected or
        /// does not match expectedVendorId.
        /// </summary>
        private async Task ReloadClaudeVendorLayoutAsync(string expectedVendorId = "")
        {
            LastClaudeStatus = null;
            if (!IsClaudeLoggingIn)
                this.ClaudeStatusTb.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "Checking_dots");
            ClaudeVersionTb.Text = "-";
            ClaudePathNoteTbl.Text = "";
            if (!ClaudePathTextBox.IsKeyboardFocusWithin)
            {
                ClaudePathTextBox.Text = this.IsClaudeVendorSelected()?.Host ?? "";
            }
            ClaudeSignInBtn.IsEnabled = false;
            ClaudeRefreshBtn.IsEnabled = false;

            AIVendorModel vendor = this.IsClaudeVendorSelected();
            if (vendor == null || (!string.IsNullOrWhiteSpace(expectedVendorId) && vendor.Id != expectedVendorId))
                return;

            string configuredPath = vendor.Host ?? "";
            ClaudeCliStatus status = await ClaudeService.RefreshStatusAsync(vendor);
            AIVendorModel current = this.IsClaudeVendorSelected();
            // The result is dropped if the selection or the configured path changed during the
            // await, so a check of an old path cannot overwrite the panel for a new one.
            if (current == null || current.Id != vendor.Id || (current.Host ?? "") != configuredPath)
                return;

            LastClaudeStatus = status;
            ApplyClaudeStatus(status, configuredPath);
            ClaudeSignInBtn.IsEnabled = status.IsInstalled && !status.IsLoggedIn && !IsClaudeLoggingIn;
            ClaudeSignInBtn.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty,
                                                 status.IsLoggedIn ? "Signed_in" : "Sign_in");
            ClaudeRefreshBtn.IsEnabled = true;
        }

        /// <summary>
        /// A non-blank configured path selects the "path invalid / using" texts; otherwise the "not
        /// found / detected" texts apply. The status line is left alone during a login unless the
        /// status already reports logged in.
        /// </summary>
        private void ApplyClaudeStatus(ClaudeCliStatus status, string configuredPath)
        {
            bool usingConfiguredPath = configuredPath.Trim().Length > 0;
            if (!IsClaudeLoggingIn || status.IsLoggedIn)
                ClaudeStatusTb.Text = !status.IsInstalled ? Localizer.Localized(usingConfiguredPath ? "Claude_CLI_path_invalid" : "Claude_CLI_not_found")
                    : status.IsLoggedIn && status.AuthText.Length > 0 ? status.AuthText : Localizer.Localized("Codex_status_not_logged_in");
            ClaudeVersionTb.Text = string.IsNullOrWhiteSpace(status.Version) ? "-" : status.Version;
            ClaudePathNoteTbl.Text = status.IsInstalled ?
                string.Format(Localizer.Localized(usingConfiguredPath ? "Pref_Claude_using_format" : "Pref_Claude_detected_format"), status.Path) :
                Localizer.Localized(usingConfiguredPath ? "Pref_Claude_path_not_executable" : "Pref_Claude_not_found_note");
        }

        /// <summary>
        /// Commits the typed path first so login runs against it. The finally block clears the
        /// logging-in flag and hides the indicator whether LoginAsync completes or throws. The
        /// panel is then reloaded only if Claude is still selected.
        /// </summary>
        private async void ClaudeSignInClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsClaudeVendorSelected();
            if (vendor == null)
                return;

            await this.SetClaudePathAsync(vendor, ClaudePathTextBox.Text);
            IsClaudeLoggingIn = true;
            ClaudeSignInBtn.IsEnabled = false;
            ClaudeLoginIndicator.Visibility = System.Windows.Visibility.Visible;
            this.ClaudeStatusTb.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "Pref_Waiting_for_authorization");
            try
            {
                await ClaudeService.LoginAsync(vendor);
            }
            finally
            {
                IsClaudeLoggingIn = false;
                ClaudeLoginIndicator.Visibility = System.Windows.Visibility.Hidden;
            }

            AIVendorModel current = this.IsClaudeVendorSelected();
            if (current != null && current.Id == vendor.Id)
                await this.ReloadClaudeVendorLayoutAsync(vendor.Id);
        }

        private async void ClaudeRefreshClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = this.IsClaudeVendorSelected();
            if (vendor == null)
                return;

            // SetClaudePathAsync already reloads when the path changed, so the explicit reload
            // happens only when it did not, giving exactly one reload per click.
            if (!await this.SetClaudePathAsync(vendor, ClaudePathTextBox.Text))
                await this.ReloadClaudeVendorLayoutAsync(vendor.Id);
        }

        /// <summary>
        /// Trims the path and expands environment variables, so %NAME%-style segments become real
        /// folders and the stored Host matches what is checked. Returns false with no side effects
        /// when the path is unchanged. Otherwise it writes the expanded path back to the box,
        /// persists, reloads and notifies, then returns true.
        /// </summary>
        private async Task<bool> SetClaudePathAsync(AIVendorModel vendor, string path)
        {
            path = Environment.ExpandEnvironmentVariables(path.Trim());
            if (string.Equals(vendor.Host ?? "", path, StringComparison.Ordinal))
                return false;

            vendor.Host = path;
            ClaudePathTextBox.Text = path;
            AIVendorManager.Instance.UpdateVendor(vendor);
            await this.ReloadClaudeVendorLayoutAsync(vendor.Id);
            NotifyVendorDetailChange(vendor.Id);
            return true;
        }

        /// <summary>
        /// Return commits the Claude path, same as for Codex.
        /// </summary>
        private async void ClaudePathTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            AIVendorModel vendor = this.IsClaudeVendorSelected();
            if (vendor != null)
            {
                e.Handled = true;
                await this.SetClaudePathAsync(vendor, ClaudePathTextBox.Text);
            }
        }

        /// <summary>
        /// Focus loss commits too; an unchanged path makes SetClaudePathAsync a no-op.
        /// </summary>
        private async void ClaudePathTextBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            AIVendorModel vendor = this.IsClaudeVendorSelected();
            if (vendor != null)
                await this.SetClaudePathAsync(vendor, ClaudePathTextBox.Text);
        }

        /// <summary>
        /// Creates and registers a blank extra vendor, reloads the vendor table passing the new id,
        /// and tells open workspace windows about it.
        /// </summary>
        private void OnAddVendorClick(object sender, RoutedEventArgs e)
        {
            AIVendorModel newVendor = AIVendorModel.Empty();
            AIVendorManager.Instance.AddExtraVendor(newVendor);
            this.LoadVendorsTable(newVendor.Id);
            NotifyVendorAdded(newVendor.Id);
        }

        /// <summary>
        /// Stops the control under the mouse from consuming the wheel: the event is marked handled
        /// and a new MouseWheel event with the same device, timestamp and delta is raised on the
        /// visual parent, so an enclosing scroll container receives it. Events already handled are
        /// left alone.
        /// </summary>
        private void ForwardMouseWheelToPage(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            DependencyObject originalSource = sender as DependencyObject;
            if (originalSource == null)
            {
                return;
            }

            // Set before the parent check, so when the parent is not a UIElement the wheel event
            // is still consumed here.
            e.Handled = true;

            DependencyObject parent = VisualTreeHelper.GetParent(originalSource);
            if (parent is UIElement parentElement)
            {
                MouseWheelEventArgs forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                parentElement.RaiseEvent(forwarded);
            }
        }

        /// <summary>
        /// Only rows marked as extra vendors can be deleted; a built-in vendor row or no selection
        /// does nothing.
        /// </summary>
        private void OnDeleteVendorClick(object sender, RoutedEventArgs e)
        {
            VendorRow vendorRow = this.VendorTreeView.SelectedItem as VendorRow;
            if (vendorRow == null || !vendorRow.IsExtraVendor)
                return;

            DeleteExtraVendor(vendorRow);
        }
    }
}
