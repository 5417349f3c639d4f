/*
 * Talks to the licence server over one shared HttpClient: it activates keys, verifies the licence
 * in use, frees seats, posts usage events and fetches the plugin list. Requests are JSON posts
 * through PostAsync, which turns every transport failure into status 0. That lets Registered and
 * Verified tell a network failure apart from a refusal, and both send error answers through
 * Refusal. Network work runs on pool threads, and licence changes and callbacks are moved to the
 * UI thread through OnMainThread. The only shared mutable state is the set of signatures being
 * checked and the by-hand activation flag.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;
using License = MelsaVel.Source.Models.License;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The client of the vendor's server: licence activation, check and release, usage events, and
    /// the list of plugins, at the vendor's address.
    /// Every answer reaches its callback on the UI thread.
    /// </summary>
    public static class SourceService
    {
        private const string DefaultServerURL = "https://melsavel.example/api/";
        /// <summary>
        /// One client serves every request; a request that runs past the 30-second timeout surfaces
        /// as TaskCanceledException, which PostAsync reports as status 0.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Signatures whose verify request is still in flight; it is only touched under a lock on
        /// itself, because the continuations that clear it run on pool threads.
        /// </summary>
        private static readonly HashSet<string> checking = new HashSet<string>();

        /// <summary>True while the user activates a key by hand (the register window).</summary>
        public static bool IsActivatingByHand { get; private set; }

        /// <summary>The server's address, ending in "/"; only LicenceTests sets another (a port that never answers).</summary>
        internal static string ServerURL { get; set; } = DefaultServerURL;

        /// <summary>
        /// Activates a key typed by the user, for this user. The handler gets a message to show and
        /// a code: 0 activated, 2 the licence's updates ended before this build, 1 any other failure.
        /// </summary>
        public static void RegisterLicense(string key, Action<string, int> handler)
        {
            // Set before the request starts and cleared only inside the callback, so it stays true
            // for the whole round trip.
            IsActivatingByHand = true;
            Register((key ?? "").Trim(), LicenseLocation.User, false, result =>
            {
                IsActivatingByHand = false;
                // For example, OutOfSeats gives code 1 and Expired gives code 2; only Success
                // gives 0.
                int code = result.Kind == LicenseActivationKind.Success ? 0 : result.Kind == LicenseActivationKind.Expired ? 2 : 1;
                string message = result.Kind == LicenseActivationKind.Success ? "" : Reason(result.Kind);
                // Only code 1 raises an alert here; for Expired the handler gets the message and
                // decides how to show it.
                if (code == 1) Alert.Show(message, Localizer.Localized("Error"));
                handler?.Invoke(message, code);
            });
        }

        /// <summary>
        /// Activates <paramref name="key"/> for this device at <paramref name="location"/>. On success
        /// the server's licence is saved there and becomes the one in use.
        /// </summary>
        public static void Register(string key, LicenseLocation location, bool byKeyFile, Action<LicenseActivationResult> completion)
        {
            // Captured before the request so that Registered can see whether another activation
            // replaced the licence while this one was waiting.
            string previousSign = AppDelegate.License.Current?.Sign;
            string deviceID;
            try
            {
                // A failure to create the device id is reported as CannotSave, and no request is
                // sent.
                deviceID = LicenseService.DeviceIDFor(location);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                AppDelegate.Logger("Can't make the shared device id: " + e.Message);
                Answer(completion, new LicenseActivationResult(LicenseActivationKind.CannotSave));
                return;
            }
            var body = new JsonObject
            {
                ["license_key"] = key,
                ["device_id"] = deviceID,
                ["device_name"] = Environment.MachineName,
                ["platform"] = "windows",
                ["build"] = App.BuildNumber.ToString(),
            };
            // Registered runs on this pool thread and blocks there until the UI-thread step has
            // finished; if that throws, the faulted task becomes Failed.
            Task.Run(async () =>
            {
                var (status, answer) = await PostAsync("licenses/activate", body);
                return Registered(status, answer, key, deviceID, location, byKeyFile, previousSign);
            }).ContinueWith(task => Answer(completion, task.IsFaulted
                ? new LicenseActivationResult(LicenseActivationKind.Failed)
                : task.Result));
        }

        /// <summary>Frees the seat of the licence with this signature (nothing is awaited).</summary>
        public static void Unregister(string sign)
        {
            // Without a signature there is no seat to free, so nothing is sent.
            if (string.IsNullOrEmpty(sign)) return;
            var body = new JsonObject { ["sign"] = sign };
            // The task is discarded; PostAsync catches and logs transport errors itself.
            _ = PostAsync("licenses/deactivate", body);
        }

        /// <summary>
        /// Asks the server whether the licence in use is in force for <paramref name="deviceID"/>:
        /// it counts only when the server says so. The optional completion gets the answer.
        /// </summary>
        public static void CheckLicenseOnline(Action<LicenseActivationResult> completion, string deviceID)
        {
            var license = AppDelegate.License.Current;
            if (license == null || string.IsNullOrEmpty(license.Sign))
            {
                // With no licence, or one without a signature, the check answers InvalidKey
                // without contacting the server.
                Answer(completion, new LicenseActivationResult(LicenseActivationKind.InvalidKey));
                return;
            }
            lock (checking)
            {
                // If the sign is already in the set, a call with no completion is dropped as a
                // duplicate. A call with a completion still goes ahead, so its caller always gets
                // an answer.
                if (!checking.Add(license.Sign) && completion == null) return;
            }
            var body = new JsonObject
            {
                ["sign"] = license.Sign,
                ["license_key"] = license.ActivatedKey,
                ["device_id"] = deviceID,
                ["build"] = App.BuildNumber.ToString(),
            };
            Task.Run(() => PostAsync("licenses/verify", body)).ContinueWith(task =>
            {
                // Cleared first, whatever the outcome, so a later check of the same licence can
                // start.
                lock (checking) checking.Remove(license.Sign);
                // A faulted request is treated like an unreachable server, so Verified reports it
                // as Network.
                var (status, answer) = task.IsFaulted ? (0, null) : task.Result;
                var result = Verified(status, answer);
                OnMainThread(() =>
                {
                    // Only a definite answer changes the confirmation; a network failure leaves it.
                    if (result.Kind == LicenseActivationKind.Success)
                    {
                        AppDelegate.License.SetConfirmed(license.Sign, true);
                        // The policy is updated only when the success answer carries one;
                        // otherwise the current policy stays.
                        if (answer?["policy"] is JsonNode policy)
                            LicensePolicy.Update(LicensePolicyModel.FromJson(policy.ToJsonString()));
                    }
                    else if (result.Kind != LicenseActivationKind.Network)
                    {
                        AppDelegate.License.SetConfirmed(license.Sign, false);
                    }
                    completion?.Invoke(result);
                });
            });
        }

        /// <summary>Reports a usage event (nothing is awaited, failures are ignored).</summary>
        public static void CreateEvent(string message, string category, string type)
        {
            var body = new JsonObject
            {
                ["message"] = message,
                ["category"] = category,
                ["type"] = type,
                ["build"] = App.BuildNumber.ToString(),
            };
            _ = PostAsync("events", body);
        }

        /// <summary>The plugins the server offers; an empty list when it can't be had.</summary>
        public static void GetAvailablePlugins(Action<List<Plugin>> handler)
        {
            // A failure the catch below does not handle faults the task, and the continuation then
            // hands the handler an empty list instead.
            Task.Run(async () =>
            {
                var plugins = new List<Plugin>();
                try
                {
                    string text = await client.GetStringAsync(ServerURL + "plugins");
                    var list = SystemService.ParseJson(text)?.ArrayValue;
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            if (item?.ObjectValue == null) continue;
                            var plugin = new Plugin();
                            plugin.Load(item);
                            // Entries without an identifier are dropped.
                            if (plugin.Identifier.Length > 0) plugins.Add(plugin);
                        }
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    AppDelegate.Logger("Get available plugins error: " + e.Message);
                }
                return plugins;
            }).ContinueWith(task => OnMainThread(() => handler?.Invoke(task.IsFaulted ? new List<Plugin>() : task.Result)));
        }

        #region Answers

        /// <summary>
        /// Status 0 means the server was not reached. Any non-2xx status, or a 2xx answer that is
        /// not a JSON object, is read as a refusal.
        /// </summary>
        private static LicenseActivationResult Registered(int status, JsonObject answer, string key, string deviceID, LicenseLocation location, bool byKeyFile, string previousSign)
        {
            if (status == 0) return new LicenseActivationResult(LicenseActivationKind.Network);
            if (status < 200 || status >= 300 || answer == null) return Refusal(answer);
            // The answer is the licence; what the server can't know is recorded beside it.
            answer["license_key"] = key;
            answer["device_id"] = deviceID;
            answer["activated_by_key_file"] = byKeyFile;
            // These bytes are both parsed and written to disk, so the saved file holds the added
            // fields too.
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            var license = License.Parse(bytes, location);
            // A server answer that does not parse as a licence is reported as Failed, and nothing
            // is saved.
            if (license == null) return new LicenseActivationResult(LicenseActivationKind.Failed);
            // The licence is checked and replaced on the UI thread, and this pool thread waits for
            // that step's result.
            var outcome = new TaskCompletionSource<LicenseActivationResult>();
            OnMainThread(() =>
            {
                // Another activation changed the licence while this one waited.
                if (AppDelegate.License.Current?.Sign != previousSign)
                {
                    outcome.SetResult(new LicenseActivationResult(LicenseActivationKind.Superseded));
                    return;
                }
                try
                {
                    // The file is written before any state changes, so a failed write leaves the
                    // previous licence in use untouched.
                    LicenseFiles.Write(bytes, LicenseFiles.PathOf(location, LicenseFiles.LicenseFileName), location);
                }
                catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
                {
                    AppDelegate.Logger("Can't save the license: " + e.Message);
                    outcome.SetResult(new LicenseActivationResult(LicenseActivationKind.CannotSave));
                    return;
                }
                // Once saved, the licence is marked confirmed, then Check runs, then its
                // normalized policy is stored at the same location, and other running copies are
                // notified last.
                AppDelegate.License.SetConfirmed(license.Sign, true);
                AppDelegate.License.Check();
                LicenseService.KeepPolicy(LicensePolicy.Normalized(license.Policy), location);
                LicenseService.NotifyOtherCopies();
                outcome.SetResult(new LicenseActivationResult(LicenseActivationKind.Success));
            });
            return outcome.Task.Result;
        }

        private static LicenseActivationResult Verified(int status, JsonObject answer)
        {
            if (status == 0) return new LicenseActivationResult(LicenseActivationKind.Network);
            // Only a JSON true counts. For example, a 200 answer of {"valid":"true"} or
            // {"valid":false} goes to Refusal.
            if (status >= 200 && status < 300 && answer?["valid"]?.GetValueKind() == JsonValueKind.True)
                return new LicenseActivationResult(LicenseActivationKind.Success);
            return Refusal(answer);
        }

        /// <summary>The reason the server gave for refusing ("error"), with its contact address and code.</summary>
        private static LicenseActivationResult Refusal(JsonObject answer)
        {
            string error = Text(answer, "error");
            // A missing, non-string or unknown error maps to Failed.
            var kind = error switch
            {
                "out_of_seats" => LicenseActivationKind.OutOfSeats,
                "expired" => LicenseActivationKind.Expired,
                "invalid_key" => LicenseActivationKind.InvalidKey,
                "build_removed" => LicenseActivationKind.BuildRemoved,
                "superseded" => LicenseActivationKind.Superseded,
                _ => LicenseActivationKind.Failed,
            };
            // The code is kept only when it reads as an int; otherwise, or with no answer at all,
            // it is 0.
            int code = answer?["code"] is JsonValue value && value.TryGetValue(out int number) ? number : 0;
            return new LicenseActivationResult(kind, Text(answer, "contact_email"), code);
        }

        private static string Reason(LicenseActivationKind kind) => kind switch
        {
            LicenseActivationKind.Network => Localizer.Localized("MDM_Reason_network"),
            LicenseActivationKind.OutOfSeats => Localizer.Localized("MDM_Reason_out_of_seats"),
            LicenseActivationKind.Expired => Localizer.Localized("MDM_Reason_expired"),
            LicenseActivationKind.InvalidKey => Localizer.Localized("MDM_Reason_invalid_key"),
            LicenseActivationKind.BuildRemoved => Localizer.Localized("MDM_Reason_build_removed"),
            LicenseActivationKind.CannotSave => string.Format(Localizer.Localized("MDM_Reason_cannot_save"), LicenseFiles.SharedFolder),
            _ => Localizer.Localized("MDM_Reason_failed"),
        };

        private static string Text(JsonObject answer, string name)
        {
            // A missing field, null answer or non-string value all give "".
            return answer?[name] is JsonValue value && value.TryGetValue(out string text) ? text : "";
        }

        #endregion

        #region HTTP

        /// <summary>Posts JSON; the HTTP status (0 when the server can't be reached) and the JSON answer, if any.</summary>
        private static async Task<(int, JsonObject)> PostAsync(string path, JsonObject body)
        {
            try
            {
                // The request body is always serialized as UTF-8 JSON.
                using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(ServerURL + path, content).ConfigureAwait(false);
                // ConfigureAwait(false) keeps the continuations off the UI thread. This matters
                // because Registered blocks a pool thread while it waits on the UI thread.
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonObject answer = null;
                try
                {
                    // A body that is not a JSON object, such as an HTML error page or an array,
                    // leaves the answer null, but the real status is still returned.
                    answer = JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                }
                return ((int)response.StatusCode, answer);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is InvalidOperationException)
            {
                // Every transport failure is collapsed into status 0 with no answer; callers read
                // 0 as "not reached".
                AppDelegate.Logger("License server " + path + ": " + e.Message);
                return (0, null);
            }
        }

        private static void Answer(Action<LicenseActivationResult> completion, LicenseActivationResult result)
        {
            // A null completion is skipped, so fire-and-forget callers may pass null.
            if (completion != null) OnMainThread(() => completion(result));
        }

        private static void OnMainThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // When there is no WPF application, or the caller is already on the UI thread, the
            // action runs at once; otherwise it is queued without waiting.
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        #endregion
    }
}
