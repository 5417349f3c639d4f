using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Service.AIChat.Service;
using MelsaVel.Source.Service.Github.Models;
using MelsaVel.Source.Windows.Register;

namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// The preferences window itself: its construction and teardown, the state the tab parts share,
/// the License and About tabs, and the notifications other windows send it.
/// </summary>
public partial class PreferencesWindow
{
    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// The row-number column width of the sample grids; NaN sizes it to its content.
    public double RowNumbersWidth { get; set; } = double.NaN;

    // Shared state of the tab parts.
    private readonly ObservableCollection<object> LanguageSource = new ObservableCollection<object>();
    private readonly ObservableCollection<VendorRow> VendorRows = new ObservableCollection<VendorRow>();
    private readonly ObservableCollection<ThemeRow> ThemeRows = new ObservableCollection<ThemeRow>();
    private List<McpTokenRow> McpTokenRows = new List<McpTokenRow>();
    private int McpTokenRefreshGeneration;
    private const string McpTokenDateFormat = "yyyy-MM-dd HH:mm";
    private const string McpHostPlaceholder = "<host>";
    private bool IsApplyingMcpSettings;
    public bool IsMcpTabClosed { get; private set; }

    // The AI services the vendor pages ask for models, status and sign-in; the window has no
    // database of its own.
    private readonly AIVendorService Service = new AIVendorService(null);
    private readonly GoogleAIService Googleai = new GoogleAIService();
    private readonly CodexCliService CodexService = new CodexCliService();
    private readonly ClaudeCliService ClaudeService = new ClaudeCliService();
    private readonly List<string> AIModels = new List<string>();
    private readonly HashSet<string> Loadings = new HashSet<string>();
    private bool IsAIModelLoaded;
    private string ModelCacheVendorId;
    private string CurrentApiKey;
    private GithubDeviceCodeResponse GithubDeviceCode;
    private System.Timers.Timer Observer;
    private System.Timers.Timer CodexLoginObserver;
    private DateTime CodexLoginObserveStartedAt = DateTime.MinValue;
    private CodexCliStatus LastCodexStatus;
    private bool LastCodexStatusInitialized;
    private bool LastCodexReloadWasInstalled;
    private bool LastCodexReloadWasUsable;
    private ClaudeCliStatus LastClaudeStatus;
    private bool IsClaudeLoggingIn;
    private string WillEditTheme;

    private const double KeymapShortcutWidth = 160;
    private const double KeymapResetWidth = 60;
    private const double KeymapControlHeight = 24;
    private readonly Dictionary<string, Button> KeymapShortcutButtons = new Dictionary<string, Button>();
    private readonly Dictionary<string, Button> KeymapResetButtons = new Dictionary<string, Button>();
    private string CapturingKeymapActionId;
    private Button CapturingKeymapButton;
    private string PendingDuplicateKeymapActionId;
    private KeymapGesture PendingDuplicateKeymapGesture;

    public PreferencesWindow()
    {
        InitializeComponent();
        LanguageCbb.ItemsSource = LanguageSource;
        VendorTreeView.ItemsSource = VendorRows;
        SetupLanguage();
        SetupAIAssistant();
        SetupEditorIndent();
        LoadThemes();
        LoadQueryEditorTab();
        LoadTableDataTab();
        LoadApplicationThemeTab();
        LoadKeymapTab();
        LoadAITab();
        LoadMCPTab();
        LoadLicenseTab();
        LoadAboutTab();
        AppDelegate.License.Changed += LicenseChanged;
        Activated += (_, _) => RefreshMCPTabOnActivated();
        UpdateTitle();
    }

    protected override void OnClosed(EventArgs e)
    {
        AppDelegate.License.Changed -= LicenseChanged;
        UnloadMCPTab();
        Observer?.Close();
        CodexLoginObserver?.Dispose();
        CodexLoginObserver = null;
        CodexService.Dispose();
        ClaudeService.Dispose();
        // The single preferences window is gone: the next request opens a new one.
        if (AppDelegate.Preferences == this) AppDelegate.Preferences = null;
        base.OnClosed(e);
    }

    private void LicenseChanged(object sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(LoadLicenseVersion));
    }

    #region License and About

    /// <summary>
    /// Shows the licence as it is now, after an activation or a change of licence: the License
    /// tab and the version line of the About tab.
    /// </summary>
    public void LoadLicenseVersion()
    {
        LoadLicenseTab();
        LoadAboutTab();
    }

    private void LoadLicenseTab()
    {
        var license = AppDelegate.License;
        if (license.IsLicensed())
        {
            LicenseStatusTb.Text = Localizer.Localized("Preferences_license_registered");
            LicenseDetailTb.Text = string.Format(Localizer.Localized("Preferences_license_key"), license.LicenseKey);
            LicenseRegisterBtn.Content = Localizer.Localized("Preferences_change_license");
        }
        else
        {
            LicenseStatusTb.Text = Localizer.Localized("Preferences_license_unregistered");
            LicenseDetailTb.Text = Localizer.Localized("Preferences_license_unregistered_detail");
            LicenseRegisterBtn.Content = Localizer.Localized("Preferences_enter_license");
        }
        // The expiry notice shows once the licence's update period has ended.
        bool expired = license.IsLicensed() && license.DayBeforeExpiration < 0;
        ExpiredLicensePanel.Visibility = expired ? Visibility.Visible : Visibility.Collapsed;
        if (expired)
        {
            SetExpiredLicenseDescription();
        }
    }

    private void SetExpiredLicenseDescription()
    {
        ExpiredLicenseDescriptionTb.Text = string.Format(
            Localizer.Localized("Preferences_license_updates_ended"), -AppDelegate.License.DayBeforeExpiration);
    }

    private void LicenseRegisterClick(object sender, RoutedEventArgs e)
    {
        new RegisterWindow { Owner = this }.ShowDialog();
        LoadLicenseVersion();
    }

    private void LoadAboutTab()
    {
        AboutVersionTb.Text = "MelsaVel Version 27.4.1 (418)" + (AppDelegate.License.IsLicensed()
            ? " - " + Localizer.Localized("Preferences_license_registered")
            : "");
        AboutSystemTb.Text = SystemService.GetOS() + " " + RuntimeInformation.ProcessArchitecture.ToString().ToLower();
    }

    #endregion

    #region Notify

    /// <summary>
    /// After a switch of language: the texts the open preferences windows set from code are
    /// set again (the rest follow the dictionary by themselves).
    /// </summary>
    public static void NotifyLanguageChanged()
    {
        foreach (var window in Application.Current.Windows.OfType<PreferencesWindow>().ToList())
        {
            window.SetupLanguage();
            window.RefreshLocalizedRuntimeText();
            window.UpdateTitle();
        }
    }

    #endregion
}
