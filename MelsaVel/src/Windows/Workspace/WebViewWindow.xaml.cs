/*
 * Hosts a WebView2 browser in a window that keeps its bounds and maximized state in the app
 * settings between openings. Window_Loaded creates the browser with its own user data folder,
 * registers a bridge script that gives pages a window.CefSharp.PostMessage forwarding to
 * WebView2's postMessage, and navigates to the initial url. Messages sent back with an ext and
 * base64 data are saved to a file the user picks. evaluate runs scripts in the page for a
 * script-host callback. Calls made before the first successful navigation wait in
 * _pendingEvaluations until the NavigationCompleted handler drains them and sets
 * _isNavigationCompleted, after which calls run directly.
 */
using System;
using System.Collections.Generic;
using Microsoft.ClearScript;
using System.Windows;
using MelsaVel.Source.Utils;
using System.IO;
using Microsoft.Win32;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Windows.Input;
using System.Windows.Controls;
using MelsaVel.Source.Models.Setting;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Threading.Tasks;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class WebViewWindow : Window {
        /// <summary>
        /// Browser profile data lives under the app home path; Window_Loaded creates the folder
        /// before the environment uses it.
        /// </summary>
        private static string WebView2UserDataFolder =>
            Path.Combine(Libraries.Constants.HomePath, "WebView2");
        
        private readonly string _initialUrl;
        /// <summary>
        /// Set once, after the first successful navigation and bridge check; it is never reset, so
        /// later navigations don't hold back evaluate.
        /// </summary>
        private bool _isNavigationCompleted = false;
        /// <summary>
        /// Scripts and callbacks held back until that first navigation completes, run later in
        /// arrival order.
        /// </summary>
        private readonly Queue<(string script, object cb)> _pendingEvaluations = new Queue<(string, object)>();

        /// <summary>
        /// A null or blank url leaves the browser without a navigation; saved bounds are applied
        /// when the settings say they can be restored, otherwise the window is centred.
        /// </summary>
        public WebViewWindow(string url = null) {
            this._initialUrl = url;
            this.InitializeComponent();
            
            if (AppDelegate.AppSetting.WebViewRestorable()) {
                Bounds savedBounds = AppDelegate.AppSetting.WebViewRestoreBounds();
                this.Top = savedBounds.Top;
                this.Left = savedBounds.Left;
                this.Height = savedBounds.Height;
                this.Width = savedBounds.Width;
            } else {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            
            // State 1 is what OnClosing stores for a maximized window; the maximize is applied
            // once the window has loaded.
            if (AppDelegate.AppSetting.WebViewState == 1) {
                // Check if we're being requested to maximize
                this.Loaded += (_, _) => {
                    this.WindowState = WindowState.Maximized;
                };
            }
        }

        /// <summary>
        /// Setup order matters: the environment must exist before EnsureCoreWebView2Async,
        /// CoreWebView2 is usable only after that, and the bridge script and NavigationCompleted
        /// handler are registered before Navigate so the first page gets both. Any failure here is
        /// caught and only logged; the window stays open.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e) {
            try {
                // Create directory for WebView2 user data
                var userDataFolder = WebView2UserDataFolder;
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(userDataFolder);
                
                // Create environment with explicit user data folder
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions());
                // Binds the control to that environment; CoreWebView2 is null until this
                // completes.
                await webView.EnsureCoreWebView2Async(environment);
                
                
                webView.CoreWebView2.WebMessageReceived += OnBrowserJavascriptMessageReceived;

                // Marking the request handled suppresses the browser's default right-click menu.
                webView.CoreWebView2.ContextMenuRequested+= (s,d) => {
                    d.Handled = true;
                };
                
                // Defines window.CefSharp only where it is absent and the WebView2 API exists,
                // then sets a ready flag and fires a cefsharp-bridge-ready event, deferred to
                // DOMContentLoaded if the document is still loading, so page code can wait for the
                // bridge either way.
                string bridgeScript = @"
(function () {
    // If plugin is running on WebView2 and CefSharp doesn't exist
    if (!window.CefSharp && window.chrome && window.chrome.webview) {
        window.CefSharp = {
            PostMessage: function (message) {
                if (window.chrome && window.chrome.webview && window.chrome.webview.postMessage) {
                    window.chrome.webview.postMessage(message);
                } else {
                    console.error('WebView2 postMessage API not available');
                }
            }
        };
    }

    // Optional: expose metadata for new plugins
    window.__HOST_ENV__ = {
        engine: window.chrome?.webview ? 'WebView2' : 'CefSharp'
    };
    
    // Signal that bridge is ready
    window.__CEFSHARP_BRIDGE_READY__ = true;
    
    // Dispatch custom event to notify plugins
    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', function() {
            window.dispatchEvent(new Event('cefsharp-bridge-ready'));
        });
    } else {
        window.dispatchEvent(new Event('cefsharp-bridge-ready'));
    }
    
    console.log('JS Bridge injected successfully');
})();
";
                
                // A registered script runs as each later document is created, before the page's
                // own scripts.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);
                AppDelegate.Logger("JS Bridge script injected before navigation");
                
                // On success this waits, re-runs the bridge setup as a check, waits again, then
                // marks navigation done and runs queued evaluations. If the check throws, the flag
                // stays false and the queue keeps its entries; on a failed navigation only the
                // error status is logged.
                webView.CoreWebView2.NavigationCompleted += async (s, args) => {
                    if (args.IsSuccess) {
                        AppDelegate.Logger("Navigation completed successfully");
                        
                        // Wait a bit for the page to fully initialize before checking bridge
                        await Task.Delay(50);
                        
                        // Verify if JS bridge script is present, re-inject if needed
                        try {
                            // Same setup as the registered bridge, but run directly in the loaded
                            // page; both branches return true, so the logged result is the JSON
                            // text true when the script runs.
                            string verificationScript = @"
(function () {
    var bridgeReady = false;
    
    if (!window.CefSharp && window.chrome && window.chrome.webview) {
        window.CefSharp = {
            PostMessage: function (message) {
                if (window.chrome && window.chrome.webview && window.chrome.webview.postMessage) {
                    window.chrome.webview.postMessage(message);
                } else {
                    console.error('WebView2 postMessage API not available');
                }
            }
        };
        console.log('JS Bridge re-injected after navigation');
        bridgeReady = true;
    } else {
        console.log('JS Bridge already exists');
        bridgeReady = true;
    }
    
    window.__HOST_ENV__ = {
        engine: window.chrome?.webview ? 'WebView2' : 'CefSharp'
    };
    
    // Signal that bridge is ready
    window.__CEFSHARP_BRIDGE_READY__ = true;
    
    // Dispatch event to notify plugins that bridge is ready
    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', function() {
            window.dispatchEvent(new Event('cefsharp-bridge-ready'));
        });
    } else {
        window.dispatchEvent(new Event('cefsharp-bridge-ready'));
    }
    
    return bridgeReady;
})();
";
                            var result = await webView.CoreWebView2.ExecuteScriptAsync(verificationScript);
                            AppDelegate.Logger("JS Bridge verified/re-injected after navigation: " + result);
                            
                            // Additional small delay to ensure bridge is fully ready
                            await Task.Delay(100);
                            
                            // Mark navigation as completed and process pending evaluations
                            _isNavigationCompleted = true;
                            AppDelegate.Logger("Navigation marked as completed, processing pending evaluations");
                            
                            // Each queued script is awaited before the next is dequeued, so they
                            // run in the order evaluate received them.
                            while (_pendingEvaluations.Count > 0) {
                                var (script, cb) = _pendingEvaluations.Dequeue();
                                await ProcessEvaluate(script, cb);
                            }
                        }
                        catch (Exception ex) {
                            AppDelegate.Logger($"Failed to verify/re-inject JS bridge: {ex.Message}");
                        }
                    } else {
                        AppDelegate.Logger($"Navigation failed: {args.WebErrorStatus.ToString()}");
                    }
                };
                
                if (!string.IsNullOrWhiteSpace(_initialUrl)) {
                    AppDelegate.Logger($"Navigating to: {_initialUrl}");
                    webView.CoreWebView2.Navigate(_initialUrl);
                }
            }
            catch (Exception ex) {
                AppDelegate.Logger($"WebViewWindow initialization error: {ex.Message}");
                AppDelegate.Logger($"WebViewWindow stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Expects a JSON object whose args member is an object; an action in args is only logged.
        /// Args holding both ext and data trigger a save, anything else shows a coming-soon alert.
        /// Parse failures, such as args not being an object or ext not a string, end in the outer
        /// catch and are only logged.
        /// </summary>
        private void OnBrowserJavascriptMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            try {
                string json = e.WebMessageAsJson;
                AppDelegate.Logger($"WebView2 message received: {json}");
                
                var deserialized = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                
                if (deserialized == null || !deserialized.ContainsKey("args")) {
                    AppDelegate.Logger("WebView2 message missing 'args' key");
                    return;
                }
                
                // Deserialize args directly as JsonElement
                var argsElement = (JsonElement)deserialized["args"];
                string action = null;
                
                // Check for direct action property
                if (argsElement.TryGetProperty("action", out JsonElement actionElement)) {
                    action = actionElement.GetString();
                    AppDelegate.Logger($"WebView2 message action: {action}");
                }
                
                // Handle file save action
                if (argsElement.TryGetProperty("ext", out JsonElement extElement) && 
                    argsElement.TryGetProperty("data", out JsonElement dataElement)) {
                    
                    string ext = extElement.GetString();
                    string base64 = dataElement.GetString();
                    
                    // A blank ext or data ends here without a dialog.
                    if (string.IsNullOrWhiteSpace(ext) || string.IsNullOrWhiteSpace(base64)) {
                        AppDelegate.Logger("WebView2 message: ext or data is empty");
                        return;
                    }
                    
                    // The dialog runs through Dispatcher.Invoke on the window's thread and blocks
                    // until it closes. The filter is built from ext, so ext png gives Image files
                    // (*.png)|*.png.
                    this.Dispatcher.Invoke(() => {
                        SaveFileDialog saveFileDialog = new SaveFileDialog {
                            Filter = "Image files (*." + ext + ")|*." + ext,
                            FileName = Localizer.Localized("Untitled"),
                        };
                        
                        if (saveFileDialog.ShowDialog() == true) {
                            var pathToSave = Path.GetFullPath(saveFileDialog.FileName);
                            
                            try {
                                // Invalid base64 or a failed write is logged and shown to the
                                // user; on a decode failure nothing is written.
                                byte[] bytes = Convert.FromBase64String(base64);
                                File.WriteAllBytes(pathToSave, bytes);
                                AppDelegate.Logger("File saved successfully: " + pathToSave);
                            }
                            catch (Exception ex) {
                                AppDelegate.Logger("JS error: " + ex.Message);
                                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
                            }
                        }
                    });
                }
                else {
                    AppDelegate.Logger("WebView2 message: unsupported format, showing 'Coming soon'");
                    Alert.ShowInMain(Localizer.Localized("Coming_soon"), Localizer.Localized("Error"));
                }
            }
            catch (Exception ex) {
                AppDelegate.Logger($"WebMessage error: {ex.Message}");
                AppDelegate.Logger($"WebMessage stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Callable from any thread: the work is sent to the window's dispatcher. The async lambda
        /// hands back its Task at its first await and that Task is not awaited, so evaluate can
        /// return before the script has run. Outcomes reach cb only if it is a ScriptObject, as
        /// (true, result) or (false, error text); any other cb is ignored.
        /// </summary>
        public void evaluate(string script, object cb = null) {
            this.Dispatcher.Invoke<Task>(async () => {
                try {
                    await webView.EnsureCoreWebView2Async();
                    
                    // If navigation is not completed yet, queue the evaluate call
                    if (!_isNavigationCompleted) {
                        // Only the first 100 characters of the script are logged; a 250-character
                        // script logs characters 0 to 99.
                        AppDelegate.Logger($"Navigation not completed yet, queuing evaluate: {script.Substring(0, Math.Min(100, script.Length))}");
                        _pendingEvaluations.Enqueue((script, cb));
                        return;
                    }
                    
                    await ProcessEvaluate(script, cb);
                }
                catch (Exception ex) {
                    AppDelegate.Logger($"Evaluate error: {ex.Message}");
                    if (cb is ScriptObject callback) {
                        callback.Invoke(false, ex.ToString());
                    }
                }
            });
        }

        /// <summary>
        /// Runs the script and passes its result to cb. ExecuteScriptAsync returns JSON text, so a
        /// returned string arrives quoted and is unquoted once before parsing as an object is
        /// tried; if that throws, cb gets the text as it stands.
        /// </summary>
        private async Task ProcessEvaluate(string script, object cb) {
            try {
                await webView.EnsureCoreWebView2Async();
                
                // Add small delay to ensure JS is fully ready
                await Task.Delay(10);
                
                string result = await webView.CoreWebView2.ExecuteScriptAsync(script);
                AppDelegate.Logger($"Script executed successfully, result length: {result?.Length ?? 0}");
                
                if (cb is ScriptObject callback) {
                    try {
                        // ExecuteScriptAsync returns the result as JSON. A returned string arrives
                        // quoted, so it is decoded as a JSON string before
                        // trying to parse it as an object.
                        if (result != null && !string.IsNullOrEmpty(result) && result.StartsWith("\"") && result.EndsWith("\"")) {
                            result = JsonSerializer.Deserialize<string>(result);
                        }
                        // Examples: a page returning JSON.stringify({a:1}) yields a dictionary
                        // with key a; a returned 42 fails to parse and cb gets the text 42;
                        // undefined comes back as null, which deserializes to a null dictionary
                        // passed as is; a null result becomes an empty dictionary.
                        var resultObject = JsonSerializer.Deserialize<Dictionary<string, object>>(result ?? "{}");
                        callback.Invoke(true, resultObject);
                    }
                    catch {
                        // A parse failure still reports success, since the script itself ran.
                        callback.Invoke(true, result);
                    }
                }
            }
            catch (Exception ex) {
                AppDelegate.Logger($"ProcessEvaluate error: {ex.Message}");
                if (cb is ScriptObject callback) {
                    callback.Invoke(false, ex.ToString());
                }
            }
        }

        /// <summary>
        /// When maximized, RestoreBounds holds the normal-size position and size, so those are
        /// stored with state 1 and the constructor maximizes again on reopening; otherwise the
        /// current position and actual size are stored with state 0. Settings are saved before the
        /// base handler runs.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            if (this.WindowState == WindowState.Maximized) {
                AppDelegate.AppSetting.WebViewTop = this.RestoreBounds.Top;
                AppDelegate.AppSetting.WebViewLeft = this.RestoreBounds.Left;
                AppDelegate.AppSetting.WebViewHeight = this.RestoreBounds.Height;
                AppDelegate.AppSetting.WebViewWidth = this.RestoreBounds.Width;
                AppDelegate.AppSetting.WebViewState = 1;
            } else {
                AppDelegate.AppSetting.WebViewTop = this.Top;
                AppDelegate.AppSetting.WebViewLeft = this.Left;
                AppDelegate.AppSetting.WebViewHeight = this.ActualHeight;
                AppDelegate.AppSetting.WebViewWidth = this.ActualWidth;
                AppDelegate.AppSetting.WebViewState = 0;
            }

            AppDelegate.AppSetting.Save();
            base.OnClosing(e); // Call base implementation
        }

        /// <summary>
        /// Drags the window on a left-button press; DragMove needs the left button held down.
        /// </summary>
        private void DragWindow(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) {
                this.DragMove();
            }
        }
    }
}
