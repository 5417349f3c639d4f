/*
 * Drives the vendor pane of the preferences window: a list of vendor rows, a detail panel chosen
 * by vendor kind, the stored API key, and the default-model picker. LoadVendorsTable rebuilds the
 * rows and decides which one is selected, ReloadVendorDetail reads that selection to fill the
 * matching panel, and LoadDefaultModels fills four default-model combo boxes that share one list
 * from AIModels. Edits are saved when a field loses focus or a combo or checkbox changes, and then
 * every open WorkspaceWindow is told. Handlers are detached while code sets control values and
 * attached again afterwards. This stops programmatic updates from being saved back as user edits,
 * and because removing a handler that is not attached does nothing, it also stops handlers being
 * attached twice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Service.Github;
using MelsaVel.Source.Service.Github.Models;
using MelsaVel.Source.Service.AIChat.Service;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for PreferencesWindow.xaml
    /// </summary>
    public partial class PreferencesWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds VendorRows with default vendors first and extra vendors after, and keeps a
        /// selection across the rebuild. An explicit nextSelectedId wins. If there is none, the row
        /// selected before the rebuild is kept. If that is empty too, the OpenAI vendor is chosen.
        /// If no row has the chosen id, no row ends up selected and GetSelectedVendor returns null.
        /// </summary>
        private void LoadVendorsTable(string? nextSelectedId = null)
        {
            // Captured before Clear, because clearing drops the old rows and their IsSelected
            // flags.
            string selectedId = "";
            foreach (VendorRow row in VendorRows)
            {
                if (row.IsSelected == true)
                {
                    selectedId = row.Vendor.Id;
                    break;
                }
            }
            VendorRows.Clear();
            
            foreach (AIVendorModel item in AIVendorManager.Instance.DefaultVendors)
            {
                // The second argument is false for built-in vendors and true for user-added
                // extras.
                VendorRows.Add(new VendorRow(item, false));
            }
            foreach (AIVendorModel item in AIVendorManager.Instance.ExtraVendors)
            {
                VendorRows.Add(new VendorRow(item, true));
            }

            string nextSelectVendorId = AIVendorManager.OpenaiVendor.Id;
            // nextSelectedId is checked with IsNullOrEmpty, so a whitespace-only id passed here is
            // still used. The remembered selection, by contrast, must be non-whitespace.
            if (!string.IsNullOrEmpty(nextSelectedId))
            {
                nextSelectVendorId = nextSelectedId;
            }
            else if (!string.IsNullOrWhiteSpace(selectedId)) {
                nextSelectVendorId = selectedId;
            }
            // Every row is given an explicit value, so afterwards at most the rows matching
            // nextSelectVendorId are selected.
            foreach (VendorRow vendorRow in VendorRows)
            {
                if (vendorRow.Vendor.Id == nextSelectVendorId)
                {
                    vendorRow.IsSelected = true;
                }
                else 
                {
                    vendorRow.IsSelected = false;
                }
            }
        }

        /// <summary>
        /// Public entry point for opening the pane on a given vendor. A blank id is ignored so the
        /// current selection stays as it is.
        /// </summary>
        public void SelectAIVendor(string vendorId) {
            if (string.IsNullOrWhiteSpace(vendorId)) return;
            LoadVendorsTable(vendorId);
            ReloadVendorDetail();
        }

        /// <summary>
        /// The device code is cleared before the reload so a pending sign-in code is not shown
        /// against whichever vendor is selected next.
        /// </summary>
        private void OnVendorTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            GithubDeviceCode = null;
            ReloadVendorDetail();
        }

        /// <summary>
        /// Returns the first row whose IsSelected is true, or null when none is selected.
        /// </summary>
        private AIVendorModel GetSelectedVendor()
        {
            foreach (VendorRow vendorRow in VendorRows)
            {
                if (vendorRow.IsSelected)
                {
                    return vendorRow.Vendor;
                }
            }
            return null;
        }

        /// <summary>
        /// Fired as async void from selection changes, so calls can overlap. The await on the API
        /// key can finish after the user has picked another vendor, and the check right after it
        /// drops the stale run. Each run first detaches every edit handler and hides the Claude
        /// panel. It then shows exactly one of the Copilot, Codex, Claude or generic panels, resets
        /// the model list, and attaches only the handlers that panel uses.
        /// </summary>
        private async void ReloadVendorDetail()
        {
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null)
            {
                await LoadVendorApiKeyAsync(vendor);
                // Abandons this run if the selection moved to another vendor while the key was
                // loading.
                if (vendor.Id != GetSelectedVendor()?.Id) return;

                // Invalidate the cached model catalog when switching between vendors,
                // so previously loaded model lists are not reused for the wrong vendor.
                if (!string.Equals(ModelCacheVendorId, vendor.Id, StringComparison.Ordinal))
                {
                    // The Codex catalog is dropped when moving into or out of the Codex vendor.
                    // Switching between two other vendors only updates ModelCacheVendorId.
                    if (ModelCacheVendorId == AIVendorManager.CodexCliVendor.Id
                        || vendor.Id == AIVendorManager.CodexCliVendor.Id)
                        CodexService.InvalidateModelCatalog();
                    ModelCacheVendorId = vendor.Id;
                }

                // Unsubscribe
                VendorNameTb.LostFocus -= VendorNameTb_LostFocus;
                VendorHostTb.LostFocus -= VendorHostTb_LostFocus;
                VendorSubPathTb.LostFocus -= VendorSubPathTb_LostFocus;
                VendorDefaultVendorChb.Checked -= VendorDefaultVendorChb_CheckedChange;
                VendorDefaultVendorChb.Unchecked -= VendorDefaultVendorChb_CheckedChange;
                CodexDefaultVendorChb.Checked -= VendorDefaultVendorChb_CheckedChange;
                CodexDefaultVendorChb.Unchecked -= VendorDefaultVendorChb_CheckedChange;
                ClaudeDefaultVendorChb.Checked -= VendorDefaultVendorChb_CheckedChange;
                ClaudeDefaultVendorChb.Unchecked -= VendorDefaultVendorChb_CheckedChange;
                ClaudeVendorDetailContainer.Visibility = Visibility.Collapsed;

                if (vendor.Id == AIVendorManager.CopilotVendor.Id)
                {
                    VendorDetailContainer.Visibility = Visibility.Collapsed;
                    GithubVendorDetailContainer.Visibility = Visibility.Visible;
                    CodexVendorDetailContainer.Visibility = Visibility.Collapsed;

                    GithubDefaultVendorChb.IsChecked = vendor.IsDefault;

                    // The shared model list is emptied so LoadDefaultModels falls back to its
                    // default or placeholder path for the new vendor. A real list is fetched
                    // later, when the drop-down opens.
                    IsAIModelLoaded = false;
                    AIModels.Clear();
                    LoadDefaultModels(vendor);
                }
                else if (vendor.Id == AIVendorManager.CodexCliVendor.Id)
                {
                    VendorDetailContainer.Visibility = Visibility.Collapsed;
                    GithubVendorDetailContainer.Visibility = Visibility.Collapsed;
                    CodexVendorDetailContainer.Visibility = Visibility.Visible;
                    CodexDefaultVendorChb.IsChecked = vendor.IsDefault;

                    IsAIModelLoaded = false;
                    AIModels.Clear();
                    LoadDefaultModels(vendor);
                    // Re-subscribe after LoadDefaultModels to restore checkbox events
                    CodexDefaultVendorChb.Checked += VendorDefaultVendorChb_CheckedChange;
                    CodexDefaultVendorChb.Unchecked += VendorDefaultVendorChb_CheckedChange;
                    // Runs after the checkbox handlers are reattached, so the panel layout can
                    // load while the default-vendor toggle is already live.
                    await ReloadCodexVendorLayoutAsync(vendor.Id);
                }
                else if (vendor.Id == AIVendorManager.ClaudeCliVendor.Id)
                {
                    VendorDetailContainer.Visibility = Visibility.Collapsed;
                    GithubVendorDetailContainer.Visibility = Visibility.Collapsed;
                    CodexVendorDetailContainer.Visibility = Visibility.Collapsed;
                    ClaudeVendorDetailContainer.Visibility = Visibility.Visible;
                    ClaudeDefaultVendorChb.IsChecked = vendor.IsDefault;

                    IsAIModelLoaded = false;
                    AIModels.Clear();
                    LoadDefaultModels(vendor);
                    ClaudeDefaultVendorChb.Checked += VendorDefaultVendorChb_CheckedChange;
                    ClaudeDefaultVendorChb.Unchecked += VendorDefaultVendorChb_CheckedChange;
                    await ReloadClaudeVendorLayoutAsync(vendor.Id);
                }
                else
                {
                    VendorDetailContainer.Visibility = Visibility.Visible;
                    GithubVendorDetailContainer.Visibility = Visibility.Collapsed;
                    CodexVendorDetailContainer.Visibility = Visibility.Collapsed;

                    // Text is set while the LostFocus handlers are detached, so filling these
                    // fields never counts as an edit.
                    VendorNameTb.Text = vendor.DisplayName;
                    VendorHostTb.Text = vendor.Host;
                    VendorSubPathTb.Text = vendor.SubPath;

                    VendorDefaultVendorChb.IsChecked = vendor.IsDefault;

                    IsAIModelLoaded = false;
                    AIModels.Clear();
                    LoadDefaultModels(vendor);

                    // Subscribe
                    VendorNameTb.LostFocus += VendorNameTb_LostFocus;
                    VendorHostTb.LostFocus += VendorHostTb_LostFocus;
                    VendorSubPathTb.LostFocus += VendorSubPathTb_LostFocus;
                    VendorDefaultVendorChb.Checked += VendorDefaultVendorChb_CheckedChange;
                    VendorDefaultVendorChb.Unchecked += VendorDefaultVendorChb_CheckedChange;
                }
            }
            else
            {
                VendorDetailContainer.Visibility = Visibility.Collapsed;
                GithubVendorDetailContainer.Visibility = Visibility.Collapsed;
                CodexVendorDetailContainer.Visibility = Visibility.Collapsed;
                ClaudeVendorDetailContainer.Visibility = Visibility.Collapsed;
                // With no selected vendor, every panel is hidden and the key box is emptied, which
                // also shows its placeholder.
                SetApiKey("");
            }
        }

        /// <summary>
        /// Loads the stored key for the vendor and puts it into the password box through SetApiKey.
        /// It then refreshes the GitHub panel layout, which may depend on that key.
        /// </summary>
        private async Task LoadVendorApiKeyAsync(AIVendorModel vendor)
        {
            SetApiKey(await ConnectionService.GetApiKey(vendor));
            ReloadGithubVendorLayout();
        }

        /// <summary>
        /// Sets the password box and CurrentApiKey together, so a later LostFocus saves only when
        /// the user has typed something different. Removing the handler and then adding it back
        /// leaves exactly one subscription however often this runs.
        /// </summary>
        private void SetApiKey(string apiKey)
        {
            VendorApiKeyPb.LostFocus -= VendorApiKeyPb_LostFocus;
            VendorApiKeyPb.Password = apiKey;
            CurrentApiKey = apiKey;
            VendorApiKeyPb.LostFocus += VendorApiKeyPb_LostFocus;
            UpdateVendorApiKeyPlaceholder();
        }

        private void VendorApiKeyPbPasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateVendorApiKeyPlaceholder();
        }

        /// <summary>
        /// Shows the placeholder text only while the password box is empty, for example when the
        /// key is set to "".
        /// </summary>
        private void UpdateVendorApiKeyPlaceholder()
        {
            VendorApiKeyPlaceholder.Visibility = VendorApiKeyPb.Password.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the key only when a vendor is selected and the box content differs from
        /// CurrentApiKey, so tabbing through without typing writes nothing. After saving,
        /// CurrentApiKey is brought up to date and workspace windows are told the key changed.
        /// </summary>
        private void VendorApiKeyPb_LostFocus(object sender, RoutedEventArgs e)
        {
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null 
                && sender is PasswordBox 
                && sender is PasswordBox passwordBoxSender
                && passwordBoxSender.Password != CurrentApiKey)
            {
                string apiKey = passwordBoxSender.Password;
                ConnectionService.SaveApiKey(vendor, apiKey);
                SetApiKey(apiKey);
                NotifyVendorApiKeyChange(vendor.Id);
            }
        }

        /// <summary>
        /// For Copilot, the password box holds a GitHub auth token, which is exchanged for a
        /// short-lived Copilot token cached on the vendor. Every other vendor uses the box content
        /// directly as the key.
        /// </summary>
        private async Task<string> GetApiKey(AIVendorModel vendor)
        {
            if (vendor.Id== AIVendorManager.CopilotVendor.Id)
            {
                // No cached token, or no expiry recorded, means a token must be fetched before the
                // expiry check can mean anything.
                if (string.IsNullOrWhiteSpace(vendor.InternalToken) 
                    || vendor.InternalTokenExpiresAt <= 0 
                    )
                {
                    string authToken = VendorApiKeyPb.Password;
                    try
                    {
                        CopilotTokenResponse? rsp = await GithubApi.CopilotTokenAsync(authToken);
                        vendor.InternalToken = rsp.token;
                        vendor.InternalTokenExpiresAt = rsp.expires_at;
                    }
                    catch { }
                }
                // Refresh token when less than 5 minutes remain
                else if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= vendor.InternalTokenExpiresAt - 300)
                {
                    string authToken = VendorApiKeyPb.Password;
                    try
                    {
                        CopilotTokenResponse rsp = await GithubApi.CopilotTokenAsync(authToken);
                        vendor.InternalToken = rsp.token;
                        vendor.InternalTokenExpiresAt = rsp.expires_at;
                    }
                    catch { }
                }
                return vendor.InternalToken;
            }
            else
            {
                return VendorApiKeyPb.Password;
            }
        }

        /// <summary>
        /// Renames a user-added vendor when the name box loses focus. Built-in vendors, recognised
        /// by id from DefaultVendors, cannot be edited: the box is reset to the stored name and an
        /// error is shown.
        /// </summary>
        private void VendorNameTb_LostFocus(object sender, RoutedEventArgs e)
        {
            List<string> vendorids = AIVendorManager.Instance.DefaultVendors.Select(o => o.Id).ToList();
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null) {
                if (sender is TextBox && sender is TextBox textBoxSender&& textBoxSender.Text != vendor.DisplayName)
                {
                    if (vendorids.Contains(vendor.Id))
                    {
                        textBoxSender.Text = vendor.DisplayName;
                        Alert.ShowInMain(Localizer.Localized("You_cannot_edit_the_default_vendor_please_create_a_new_vendor_instead"), Localizer.Localized("Error"));
                        return;
                    }
                    vendor.DisplayName = textBoxSender.Text;
                    AIVendorManager.Instance.UpdateVendor(vendor);
                    // Only the name edit rebuilds the vendor rows, since the rows show the name.
                    // The host and sub-path edits below save without rebuilding the table.
                    LoadVendorsTable();
                    NotifyVendorDetailChange(vendor.Id);
                }
            }
        }

        /// <summary>
        /// Same rule as the name edit, applied to the host. Built-in vendors are reverted with an
        /// error, and other vendors are saved and reported to workspace windows.
        /// </summary>
        private void VendorHostTb_LostFocus(object sender, RoutedEventArgs e)
        {
            List<string> vendorids = AIVendorManager.Instance.DefaultVendors.Select(o => o.Id).ToList();
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null)
            {
                if (sender is TextBox && sender is TextBox textBoxSender && textBoxSender.Text != vendor.Host)
                {
                    if (vendorids.Contains(vendor.Id))
                    {
                        textBoxSender.Text = vendor.Host;
                        Alert.ShowInMain(Localizer.Localized("You_cannot_edit_the_default_vendor_please_create_a_new_vendor_instead"), Localizer.Localized("Error"));
                        return;
                    }
                    vendor.Host = textBoxSender.Text;
                    AIVendorManager.Instance.UpdateVendor(vendor);
                    NotifyVendorDetailChange(vendor.Id);
                }
            }
        }

        /// <summary>
        /// Same rule as the host edit, applied to the sub-path field.
        /// </summary>
        private void VendorSubPathTb_LostFocus(object sender, RoutedEventArgs e)
        {
            List<string> vendorids = AIVendorManager.Instance.DefaultVendors.Select(o => o.Id).ToList();
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null)
            {
                if (sender is TextBox && sender is TextBox textBoxSender && textBoxSender.Text != vendor.SubPath)
                {
                    if (vendorids.Contains(vendor.Id))
                    {
                        textBoxSender.Text = vendor.SubPath;
                        Alert.ShowInMain(Localizer.Localized("You_cannot_edit_the_default_vendor_please_create_a_new_vendor_instead"), Localizer.Localized("Error"));
                        return;
                    }
                    vendor.SubPath = textBoxSender.Text;
                    AIVendorManager.Instance.UpdateVendor(vendor);
                    NotifyVendorDetailChange(vendor.Id);
                }
            }
        }

        /// <summary>
        /// All four combo boxes share the same list instance, so whichever panel is visible shows
        /// the same options. Refresh makes each box read the list again even when the same
        /// reference is assigned twice.
        /// </summary>
        private void SetDefaultModelsSource(List<ModelOption> source)
        {
            VendorDefaultModelCbb.ItemsSource       = source;
            VendorDefaultModelCbb.DisplayMemberPath = nameof(ModelOption.Name);
            GithubDefaultModelCbb.ItemsSource       = source;
            GithubDefaultModelCbb.DisplayMemberPath = nameof(ModelOption.Name);
            CodexDefaultModelCbb.ItemsSource       = source;
            CodexDefaultModelCbb.DisplayMemberPath = nameof(ModelOption.Name);
            ClaudeDefaultModelCbb.ItemsSource       = source;
            ClaudeDefaultModelCbb.DisplayMemberPath = nameof(ModelOption.Name);
            VendorDefaultModelCbb.Items.Refresh();
            GithubDefaultModelCbb.Items.Refresh();
            CodexDefaultModelCbb.Items.Refresh();
            ClaudeDefaultModelCbb.Items.Refresh();
        }

        /// <summary>
        /// Builds the default-model options in one of three ways. A fetched list in AIModels is
        /// used when present. The CLI vendors get their built-in defaults. Anything else gets a
        /// placeholder while models are still unloaded. SelectionChanged is detached while
        /// SelectedIndex is set, so choosing the initial item never writes InitModel back.
        /// </summary>
        private void LoadDefaultModels(AIVendorModel vendor)
        {
            VendorDefaultModelCbb.SelectionChanged -= VendorDefaultModelCbb_SelectionChanged;
            GithubDefaultModelCbb.SelectionChanged -= VendorDefaultModelCbb_SelectionChanged;
            CodexDefaultModelCbb.SelectionChanged -= VendorDefaultModelCbb_SelectionChanged;
            ClaudeDefaultModelCbb.SelectionChanged -= VendorDefaultModelCbb_SelectionChanged;

            var buildModels = AIModels.ToList();

            // Example: AIModels = [a, b] and InitModel c gives the options [c, a, b]. IndexOf then
            // returns -1, so index 0 is selected, which is c. With InitModel b, no option is added
            // and index 1 selects b.
            if (buildModels.Count > 0)
            {
                // Normal path: real model list available
                var source = buildModels.Select(m => new ModelOption(m)).ToList();
                // Keep the InitModel as an option even when it is not in the fetched list
                if (!string.IsNullOrWhiteSpace(vendor.InitModel) && !buildModels.Contains(vendor.InitModel))
                    source.Insert(0, new ModelOption(vendor.InitModel, isEnabled: true));
                SetDefaultModelsSource(source);
                if (!string.IsNullOrWhiteSpace(vendor.InitModel))
                {
                    int index = buildModels.IndexOf(vendor.InitModel);
                    if (index >= 0 && index < buildModels.Count)
                    {
                        VendorDefaultModelCbb.SelectedIndex = index;
                        GithubDefaultModelCbb.SelectedIndex = index;
                        CodexDefaultModelCbb.SelectedIndex  = index;
                        ClaudeDefaultModelCbb.SelectedIndex = index;
                    }
                    else
                    {
                        VendorDefaultModelCbb.SelectedIndex = 0;
                        GithubDefaultModelCbb.SelectedIndex = 0;
                        CodexDefaultModelCbb.SelectedIndex = 0;
                        ClaudeDefaultModelCbb.SelectedIndex = 0;
                    }
                }
                else
                {
                    VendorDefaultModelCbb.SelectedIndex = 0;
                    GithubDefaultModelCbb.SelectedIndex = 0;
                    CodexDefaultModelCbb.SelectedIndex = 0;
                    ClaudeDefaultModelCbb.SelectedIndex = 0;
                }
            }
            else if (vendor.Id == AIVendorManager.CodexCliVendor.Id
                || vendor.Id == AIVendorManager.ClaudeCliVendor.Id)
            {
                // CLI vendors show their built-in lists without a fetch. Only the Claude list is
                // given InitModel as input.
                var ids = vendor.Id == AIVendorManager.ClaudeCliVendor.Id
                    ? ClaudeCliService.GetDefaultModels(vendor.InitModel)
                    : CodexCliService.GetDefaultModels();
                var source = ids.Select(m => new ModelOption(m)).ToList();
                // Here the match on InitModel ignores case, unlike the exact Contains and IndexOf
                // used in the fetched-list path. A saved name that differs only in case is
                // therefore not added a second time.
                if (!string.IsNullOrWhiteSpace(vendor.InitModel)
                    && source.All(o => !string.Equals(o.Name, vendor.InitModel, StringComparison.OrdinalIgnoreCase)))
                    source.Insert(0, new ModelOption(vendor.InitModel));
                SetDefaultModelsSource(source);
                int idx = source.FindIndex(o => string.Equals(o.Name, vendor.InitModel, StringComparison.OrdinalIgnoreCase));
                int resolvedIndex = idx >= 0 ? idx : 0;
                VendorDefaultModelCbb.SelectedIndex = resolvedIndex;
                GithubDefaultModelCbb.SelectedIndex = resolvedIndex;
                CodexDefaultModelCbb.SelectedIndex  = resolvedIndex;
                ClaudeDefaultModelCbb.SelectedIndex = resolvedIndex;
            }
            else
            {
                // Loading placeholder path
                List<ModelOption> source = new();
                // In this path the model list is empty, so Contains is always false. A saved
                // InitModel is shown as the first option and is enabled only once models have
                // loaded.
                if (!string.IsNullOrWhiteSpace(vendor.InitModel) && !buildModels.Contains(vendor.InitModel))
                    source.Add(new ModelOption(vendor.InitModel, IsAIModelLoaded));
                else
                    source.Add(new ModelOption("Select model…", false));
                // While models are unloaded, a disabled "Loading…" entry follows the first option,
                // and index 0 stays selected.
                if (!IsAIModelLoaded)
                    source.Add(new ModelOption("Loading…", false));
                SetDefaultModelsSource(source);
                VendorDefaultModelCbb.SelectedIndex = 0;
                GithubDefaultModelCbb.SelectedIndex = 0;
                CodexDefaultModelCbb.SelectedIndex = 0;
                ClaudeDefaultModelCbb.SelectedIndex = 0;
            }

            VendorDefaultModelCbb.SelectionChanged += VendorDefaultModelCbb_SelectionChanged;
            GithubDefaultModelCbb.SelectionChanged += VendorDefaultModelCbb_SelectionChanged;
            CodexDefaultModelCbb.SelectionChanged += VendorDefaultModelCbb_SelectionChanged;
            ClaudeDefaultModelCbb.SelectionChanged += VendorDefaultModelCbb_SelectionChanged;
        }

        /// <summary>
        /// Fetches the model list for one vendor. The Loadings set makes a second call for a vendor
        /// already loading return at once. Results go into AIModels only if that vendor is still
        /// selected when the fetch finishes. The finally block clears the loading mark on every
        /// exit, including the early returns.
        /// </summary>
        public async Task FetchModelsAsync(AIVendorModel vendor, bool refreshCodexFallback = false)
        {
            if (Loadings.Contains(vendor.Id)) return;
            Loadings.Add(vendor.Id);
            try
            {
                string apiKey = await GetApiKey(vendor);
                List<string> models = new();
                // Google AI and the general service may return null, which is treated as an empty
                // list. Codex reads its catalog, and can be asked to refresh its fallback. Claude
                // uses its local default list.
                if (vendor.Id == AIVendorManager.GoogleaiVendor.Id)
                {
                    List<string>? result = await Googleai.ListModelsAsync(vendor, apiKey);
                    if (result != null) models.AddRange(result);
                }
                else if (vendor.Id == AIVendorManager.CodexCliVendor.Id)
                {
                    CodexModelCatalog catalog = await CodexService.GetModelCatalogAsync(
                        vendor, refreshCodexFallback);
                    models.AddRange(catalog.Models);
                }
                else if (vendor.Id == AIVendorManager.ClaudeCliVendor.Id)
                {
                    models.AddRange(ClaudeCliService.GetDefaultModels(vendor.InitModel));
                }
                else
                {
                    List<string>? result = await Service.ListModelsAsync(vendor, apiKey);
                    if (result != null) models.AddRange(result);
                }
                if (vendor.Id == GetSelectedVendor()?.Id)
                {
                    AIModels.Clear();
                    AIModels.AddRange(models ?? new());
                    IsAIModelLoaded = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Errors whose inner exception carries a JSON body are shown using its top-level
                // message, or else error.message. When the JSON parses but has neither, nothing is
                // shown. When it does not parse, the raw inner message is shown instead.
                if (ex.InnerException != null)
                {
                    string failedMessage = ex.InnerException.Message ?? "";
                    try
                    {
                        JsonElement json = JsonSerializer.Deserialize<JsonElement>(failedMessage, (JsonSerializerOptions?)null);
                        if (json.TryGetProperty("message", out var messageElement))
                        {
                            string? message = messageElement.GetString();
                            if (message != null)
                            {
                                Alert.ShowInMain(message, Localizer.Localized("Error"));
                                return;
                            }
                        }
                        if (json.TryGetProperty("error", out var errorElement)
                            && errorElement.TryGetProperty("message", out var errorMessageElement))
                        {
                            string? errorMessage = errorMessageElement.GetString();
                            if (errorMessage != null)
                            {
                                Alert.ShowInMain(errorMessage, Localizer.Localized("Error"));
                                return;
                            }
                        }
                        return;
                    }
                    catch
                    {
                        Alert.ShowInMain(failedMessage, Localizer.Localized("Error"));
                        return;
                    }
                }
                // Reached only when there is no inner exception. The exception's own message is
                // shown.
                Alert.ShowInMain(ex.Message, "Error");
            }
            finally
            {
                Loadings.Remove(vendor.Id);
            }
        }

        /// <summary>
        /// Fetches models lazily, the first time the drop-down opens while the list is empty. The
        /// options are rebuilt only if the same vendor is still selected after the await.
        /// </summary>
        private async void VendorDefaultModelComboBox_DropDownOpened(object sender, EventArgs e)
        {
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null && AIModels.Count == 0)
            {
                await FetchModelsAsync(vendor);
                AIVendorModel vendor2 = GetSelectedVendor();
                if (vendor2 != null && vendor2.Id == vendor.Id)
                {
                    LoadDefaultModels(vendor2);
                }
            }
        }

        /// <summary>
        /// Stores the chosen option's Name as the vendor's InitModel, saves the vendor, rebuilds
        /// the rows and notifies workspace windows. Programmatic selections in LoadDefaultModels
        /// happen while this handler is detached, so they never reach it.
        /// </summary>
        private void VendorDefaultModelCbb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null
                && sender is ComboBox
                && sender is ComboBox cbbSender
                && cbbSender.SelectedItem is ModelOption selected
                && selected.Name is string)
            {
                vendor.InitModel = selected.Name;
                AIVendorManager.Instance.UpdateVendor(vendor);
                LoadVendorsTable();
                NotifyVendorDetailChange(vendor.Id);
            }
        }

        /// <summary>
        /// Shared by the default-vendor checkboxes of every panel. Across the default and extra
        /// lists, the selected vendor takes the checkbox state and every other vendor is cleared,
        /// so at most one vendor ends up marked default. Both lists are then saved.
        /// </summary>
        private void VendorDefaultVendorChb_CheckedChange(object sender, RoutedEventArgs e)
        {
            List<AIVendorModel> vendors = AIVendorManager.Instance.DefaultVendors.Concat(AIVendorManager.Instance.ExtraVendors).ToList();
            AIVendorModel vendor = GetSelectedVendor();
            if (vendor != null)
            {
                if (sender is CheckBox && sender is CheckBox cbbSender)
                {
                    foreach (AIVendorModel item in vendors)
                    {
                        if (vendor.Id == item.Id)
                        {
                            // A null IsChecked reads as false, so an indeterminate box leaves no
                            // default vendor.
                            item.IsDefault = cbbSender.IsChecked.GetValueOrDefault();
                        }
                        else 
                        {
                            item.IsDefault = false;
                        }
                    }
                    AIVendorManager.Instance.SaveDefaults();
                    AIVendorManager.Instance.SaveExtras();
                    LoadVendorsTable();
                    NotifyVendorDetailChange(vendor.Id);
                }
            }
        }

        /// <summary>
        /// Copies the window collection first, then tells each open WorkspaceWindow that the
        /// vendor's settings changed. Other window types are skipped.
        /// </summary>
        public void NotifyVendorDetailChange(string vendorId)
        {
            foreach (Window window in Application.Current.Windows.OfType<Window>().ToList())
            {
                if (window is WorkspaceWindow workspaceWindow)
                {
                    workspaceWindow.NotifyVendorDetailChanged(vendorId);
                }
            }
        }

        /// <summary>
        /// Same broadcast as NotifyVendorDetailChange, but it reports that the API key for the
        /// vendor was changed.
        /// </summary>
        public void NotifyVendorApiKeyChange(string vendorId)
        {
            foreach (Window window in Application.Current.Windows.OfType<Window>().ToList())
            {
                if (window is WorkspaceWindow workspaceWindow)
                {
                    workspaceWindow.NotifyVendorApiKeyChanged(vendorId);
                }
            }
        }
    }
}
