/*
 * Activates license keys automatically on the WPF dispatcher, using keys that are preinstalled or
 * that come from a managed key file in the shared location. Prepare loads the managed key and the
 * saved license, then decides whether activation is pending. StartIfNeeded either runs that
 * activation or stores a continuation, which BlockUntilActivated runs after a modal window has
 * held the launch for a required managed key. Activate tries the keys one after another through
 * SourceService.Register and stops early once IsSatisfied holds; FinishActivating then clears
 * IsActivating and runs the callbacks that WhenIdle queued. Failures reach the user through
 * WhenUnlocked, which waits for the local passcode to unlock, and a six-hour timer rechecks
 * licensing while a key file governs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Service {
    public static class LicenseAutoActivation {
        /// <summary>
        /// Set by Prepare when preinstalled keys exist, and cleared in each StartIfNeeded
        /// completion path; together with IsActivating it makes up IsBusy.
        /// </summary>
        public static bool IsPending { get; private set; }
        /// <summary>
        /// Stays true for a whole Activate run, including its asynchronous Register callbacks, and
        /// is cleared only in FinishActivating.
        /// </summary>
        public static bool IsActivating { get; private set; }

        /// <summary>
        /// The shared-location key file when it holds a key and is flagged managed, otherwise null;
        /// only ReloadManagedKey assigns it.
        /// </summary>
        public static LicenseKeyFile ManagedKey { get; private set; }
        /// <summary>
        /// True only while BlockUntilActivated has its modal window open.
        /// </summary>
        public static bool IsBlocking { get; private set; }

        /// <summary>
        /// Both guards make Prepare and StartIfNeeded run their bodies once per process.
        /// </summary>
        static bool didPrepare;
        static bool didStart;
        /// <summary>
        /// Polls the passcode lock while waitingForUnlock holds actions queued by WhenUnlocked;
        /// only one such timer exists at a time.
        /// </summary>
        static DispatcherTimer unlockTimer;
        static readonly List<Action> waitingForUnlock = new List<Action>();

        /// <summary>
        /// Actions that WhenIdle queued while IsBusy was true; RunWaiting drains them.
        /// </summary>
        static readonly List<Action> waitingForAnswer = new List<Action>();

        /// <summary>
        /// takesOver means a managed key exists but the current license did not come from a key
        /// file; didTakeOver makes sure the takeover alert and its activation happen at most once.
        /// </summary>
        static bool takesOver;
        static bool didTakeOver;

        /// <summary>
        /// State of the blocking window; blockTicks counts one-minute ticks since the last failure
        /// was recorded, and didQuit tells BlockUntilActivated that the user chose to quit.
        /// </summary>
        static LicenseActivationWindow blockWindow;
        static Failure blockFailure;
        static DispatcherTimer blockTimer;
        static int blockTicks;
        static bool didQuit;

        /// <summary>
        /// The continuation StartIfNeeded stores when a required managed key blocks startup;
        /// BlockUntilActivated consumes it once.
        /// </summary>
        static Action afterBlock;

        /// <summary>
        /// Set once a failure has been presented; after that, ActivateQuietly only logs its
        /// failures, until ShowAlert resets the flag.
        /// </summary>
        static bool didNotify;
        /// <summary>
        /// The last known licensed state, compared in LicenseDidChange to detect the moment a
        /// license is lost.
        /// </summary>
        static bool hadLicense;
        static DispatcherTimer checkTimer;

        public static bool IsBusy => IsActivating || IsPending;

        public static bool IsBlocked => ManagedKey?.IsRequired == true && LacksManagedLicense;

        /// <summary>
        /// The &amp;&amp; binds tighter than ||, so this means IsBlocking || (IsPending &amp;&amp;
        /// IsBlocked).
        /// </summary>
        public static bool BlocksLaunch => IsBlocking || IsPending && IsBlocked;

        /// <summary>
        /// Returns false whenever there is no managed key. Otherwise it returns true if the license
        /// is missing, belongs to another device, is not in the Shared location, or was activated
        /// with a different key.
        /// </summary>
        public static bool LacksManagedLicense {
            get {
                var managed = ManagedKey;
                if (managed == null) return false;
                var license = AppDelegate.License.Current;
                if (license == null) return true;
                if (!LicenseService.CheckDeviceIdentify(license.DeviceID)) return true;
                if (license.Location != LicenseLocation.Shared) return true;
                return !IsSameKey(managed.Key, license.ActivatedKey);
            }
        }

        public static bool HasManagedLicense => ManagedKey != null && !LacksManagedLicense;

        /// <summary>
        /// Only a Key state whose file is flagged managed counts; device IDs are refreshed only
        /// when such a key is found.
        /// </summary>
        public static void ReloadManagedKey() {
            var state = LicenseKeyFile.StateAt( LicenseLocation.Shared );
            ManagedKey = state.Kind == LicenseKeyFileStateKind.Key && state.File?.IsManaged == true ? state.File : null;
            if( ManagedKey != null ) LicenseService.RefreshDeviceIDs();
        }

        /// <summary>
        /// While SourceService.IsActivatingByHand is set this returns true, so Activate, TryAgain
        /// and ActivateQuietly finish without registering anything. Otherwise it needs a license,
        /// an unchanged key file and a matching managed license.
        /// </summary>
        static bool IsSatisfied {
            get {
                if( SourceService.IsActivatingByHand ) return true;

                var license = AppDelegate.License.Current;
                if (license == null) return false;
                if (ChangeOfKeyFile(license) != KeyFileChange.Unchanged) return false;
                return !LacksManagedLicense;
            }
        }

        /// <summary>
        /// ReloadManagedKey runs before LoadSaved and ReleaseReplacedUserLicense, because
        /// HasManagedLicense and the checks below read ManagedKey.
        /// </summary>
        public static void Prepare() {
            if( didPrepare ) return;
            didPrepare = true;

            // The handler posts LicenseDidChange onto the dispatcher with BeginInvoke, so it runs
            // after the Changed event has returned.
            AppDelegate.License.Changed += (_, _) => Application.Current?.Dispatcher.BeginInvoke( (Action)LicenseDidChange );
            ReloadManagedKey();
            AppDelegate.License.LoadSaved();
            ReleaseReplacedUserLicense();

            var license = AppDelegate.License.Current;
            // Only a license that is valid for this device can end preparation early; any other
            // case falls through to the preinstalled-key check.
            if( license != null && LicenseService.CheckDeviceIdentify( license.DeviceID ) ) {
                hadLicense = true;
                switch( ChangeOfKeyFile( license ) ) {
                case KeyFileChange.Unchanged:
                    if( !LacksManagedLicense ) { UpdateCheckTimer(); return; }

                    // A license that did not come from a key file is marked for takeover. If the
                    // managed key is not required, startup continues and TakeOver runs later; a
                    // required key falls through so that startup blocks.
                    if( !license.ActivatedByKeyFile ) {
                        takesOver = true;
                        if( ManagedKey?.IsRequired != true ) { UpdateCheckTimer(); return; }
                    }
                    break;
                case KeyFileChange.Removed:
                    Release( license );
                    // After the removed key file's license is released, a license from another
                    // location may still apply, and then nothing more is needed.
                    if( AppDelegate.License.IsLicensed() ) { UpdateCheckTimer(); return; }
                    break;
                }
            }

            UpdateCheckTimer();
            // A key-file change also falls through to here, so activation is pending only when
            // there are preinstalled keys to try.
            if( LicenseService.PreinstalledKeys().Count == 0 ) return;

            IsPending = true;
            // Paired with WaitForKey(false) in every completion path of StartIfNeeded.
            LicensePolicy.WaitForKey( true );
        }

        /// <summary>
        /// Each path calls finished once, except the blocked path: there finished runs inside
        /// afterBlock, and never runs if the user quits from the block window. A second call only
        /// waits until idle and then calls finished.
        /// </summary>
        public static void StartIfNeeded(Action finished) {
            Prepare();
            if( didStart ) { WhenIdle( finished ); return; }
            didStart = true;

            if( !IsPending ) {
                finished();
                // The takeover starts only after finished has returned, and it waits until the
                // passcode is unlocked.
                if( takesOver ) WhenUnlocked( TakeOver );
                return;
            }

            // The caller must call BlockUntilActivated next, which shows the window and then runs
            // this continuation.
            if( IsBlocked ) { afterBlock = () => { IsPending = false; LicensePolicy.WaitForKey( false ); finished(); RunWaiting(); }; return; }

            var keys = KeysToActivate();
            if (keys.Count == 0) { IsPending = false; LicensePolicy.WaitForKey( false ); finished(); RunWaiting(); return; }

            // IsPending is cleared before finished and RunWaiting, so the queued callbacks see the
            // object as idle; the failure is presented last.
            Activate( keys, null, failure => { IsPending = false; LicensePolicy.WaitForKey( false ); finished(); RunWaiting(); if( failure != null ) Present( failure ); } );
        }

        /// <summary>
        /// Returns false only when the user quit from the block window. With nothing deferred it
        /// returns true at once. The key is reloaded because the file may have changed since
        /// StartIfNeeded; if it no longer blocks, proceed runs without any window.
        /// </summary>
        public static bool BlockUntilActivated() {
            var proceed = afterBlock;
            if( proceed == null ) return true;
            afterBlock = null;

            ReloadManagedKey();
            if( IsBlocked ) {
                IsBlocking = true;

                var managed = ManagedKey;
                if( takesOver && managed != null ) {
                    didTakeOver = true;
                    ShowTakeoverAlert( managed.Key );
                }

                StartBlockTimer();
                var window = new LicenseActivationWindow { Topmost = false, CloseAction = Quit };
                blockWindow = window;
                // RefreshBlock may finish activation synchronously and close the window by setting
                // blockWindow to null, and in that case ShowDialog is skipped.
                RefreshBlock();
                if( blockWindow != null ) window.ShowDialog();

                blockWindow = null;
                blockTimer?.Stop(); blockTimer = null;
                blockFailure = null;
                IsBlocking = false;
                if( didQuit ) return false;
            }

            // proceed clears IsPending and calls finished. If the license is still not satisfied,
            // for example because the window closed when the key stopped being required, TryAgain
            // makes another attempt.
            proceed();
            if( !IsSatisfied ) TryAgain();
            return true;
        }

        /// <summary>
        /// didQuit is set before the window closes, so the ShowDialog call in BlockUntilActivated
        /// returns into the false path.
        /// </summary>
        static void Quit() {
            didQuit = true;
            blockWindow?.CloseFromCode();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Rebuilds the window from the current state. The window closes once the key no longer
        /// blocks, and a failure recorded for a different key is discarded. With no failure and no
        /// activation running, it starts one, and that activation's completion calls RefreshBlock
        /// again.
        /// </summary>
        static void RefreshBlock() {
            var window = blockWindow;
            if( window == null ) return;

            ReloadManagedKey();
            var managed = ManagedKey;
            if( !IsBlocked || managed == null ) { blockWindow = null; window.CloseFromCode(); return; }

            if( blockFailure != null && blockFailure.Key != managed.Key ) blockFailure = null;
            // ActivateBlocked can finish synchronously and close the window through the nested
            // RefreshBlock; the return keeps this call from filling in a closed window.
            if( !IsActivating && blockFailure == null ) { ActivateBlocked( managed ); if( blockWindow == null ) return; }

            var retrying = Localizer.Localized( "MDM_Requirement" );
            var buttons = new List<LicenseActivationButton>();
            var failure = blockFailure;
            if( failure != null ) {
                // Try Again clears the failure, so the RefreshBlock that follows starts a new
                // activation.
                buttons.Add( new LicenseActivationButton( Localizer.Localized( "MDM_Try_Again" ), () => { blockFailure = null; RefreshBlock(); }, false ) );
                if( failure.Result.Kind is LicenseActivationKind.OutOfSeats or LicenseActivationKind.Expired ) {
                    if( failure.Result.ContactEmail.Length > 0 ) buttons.Add( new LicenseActivationButton( Localizer.Localized( "MDM_Email_License_Owner" ), () => EmailLicenseOwner( failure.Result.ContactEmail, failure ), false ) );
                }
                if( failure.Result.Kind == LicenseActivationKind.Expired ) buttons.Add( new LicenseActivationButton( Localizer.Localized( "Pref_Download_Old_Build" ), () => DownloadBuild( managed.Key ), false ) );
                else if( failure.Result.Kind == LicenseActivationKind.BuildRemoved ) buttons.Add( new LicenseActivationButton( Localizer.Localized( "MDM_Download_MelsaVel" ), () => DownloadBuild( managed.Key ), false ) );
                buttons.Add( new LicenseActivationButton( Localizer.Localized( "MDM_Quit" ), Quit, false ) );
                window.SetContent( string.Format( Localizer.Localized( "MDM_Activate_license_key" ), Masked( managed.Key ) ), Reason( failure.Result ) + "\n\n" + retrying + " " + Localizer.Localized( "MDM_Tries_again" ), false, buttons, false );
            }
            else {
                buttons.Add( new LicenseActivationButton( Localizer.Localized( "MDM_Quit" ), Quit, false ) );
                // With no failure, an activation is in progress, so the window shows the
                // activating text with its progress flag set to true.
                window.SetContent( string.Format( Localizer.Localized( "MDM_Activating_license_key" ), Masked( managed.Key ) ), retrying, true, buttons, false );
            }
        }

        /// <summary>
        /// Tries only the managed key in the Shared location. The completion stores the failure,
        /// which is null on success, restarts the tick count and refreshes; a success therefore
        /// closes the window once IsBlocked turns false.
        /// </summary>
        static void ActivateBlocked(LicenseKeyFile managedKey) {
            var keys = new List<PreinstalledLicenseKey> { new( LicenseLocation.Shared, managedKey.Key ) };
            Activate( keys, null, failure => { blockFailure = failure; blockTicks = 0; RefreshBlock(); } );
        }

        static void StartBlockTimer() {
            blockTicks = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes( 1 ) };
            timer.Tick += (_, _) => BlockTick();
            blockTimer = timer;
            timer.Start();
        }

        /// <summary>
        /// Does nothing while an activation runs. If the shared license already carries the managed
        /// key, License.Check runs so the current license can pick it up. A changed key file, or a
        /// key that no longer blocks, clears the failure right away.
        /// </summary>
        static void BlockTick() {
            if( blockWindow == null || IsActivating ) return;

            var previous = ManagedKey;
            ReloadManagedKey();
            if( IsBlocked ) {
                var managed = ManagedKey;
                var other = managed != null ? LicenseService.SharedLicense() : null;
                if( other != null && IsSameKey( managed.Key, other.ActivatedKey ) ) AppDelegate.License.Check();
            }
            if( !IsBlocked || !LicenseKeyFile.AreEqual( ManagedKey, previous ) ) { blockFailure = null; RefreshBlock(); return; }

            var prompt = blockFailure;
            // With no failure recorded, RefreshBlock starts activation again, unless one is
            // already running.
            if( prompt == null ) { RefreshBlock(); return; }

            blockTicks++;
            // A Network or Failed result is retried on the next one-minute tick, while any other
            // failure waits for 15 ticks. For example, an OutOfSeats failure stays on screen from
            // tick 1 to tick 14 and is retried at tick 15, about fifteen minutes later.
            if( IsTransient( prompt.Result ) || blockTicks >= 15 ) { blockFailure = null; RefreshBlock(); }
        }

        static bool IsTransient(LicenseActivationResult result) => result.Kind == LicenseActivationKind.Network || result.Kind == LicenseActivationKind.Failed;

        /// <summary>
        /// The key is escaped with Uri.EscapeDataString before it is added to the query string.
        /// </summary>
        static void DownloadBuild(string key) => AppDelegate.OpenURL( "https://vendor.example/release/windows/melsavel?license_key=" + Uri.EscapeDataString( key ) );

        /// <summary>
        /// Clears takesOver. The alert appears only when the current license holds a non-empty key
        /// that differs from the managed one.
        /// </summary>
        static void ShowTakeoverAlert(string key) {
            takesOver = false;
            var existing = AppDelegate.License.Current?.ActivatedKey;
            if( string.IsNullOrEmpty( existing ) ) return;
            if( IsSameKey( existing, key ) ) return;
            Alert.Show( string.Format( Localizer.Localized( "MDM_Takeover_message" ), Masked( key ) ), Localizer.Localized( "MDM_Managed_title" ) );
        }

        /// <summary>
        /// didTakeOver is set before the idle wait, so repeated calls cannot queue a second
        /// takeover. The work is re-checked inside the queued action because the state may have
        /// changed while it waited.
        /// </summary>
        static void TakeOver() {
            if( didTakeOver ) return;

            ReloadManagedKey();
            var managed = ManagedKey;
            if( managed == null ) return;
            if( IsSatisfied || IsBusy || IsBlocking ) return;

            didTakeOver = true;
            ShowTakeoverAlert( managed.Key );
            WhenIdle( () => {
                if( IsSatisfied || IsBlocking ) return;
                var keys = new List<PreinstalledLicenseKey> { new( LicenseLocation.Shared, managed.Key ) };
                Activate( keys, null, failure => { if( failure != null ) Present( failure ); } );
            } );
        }

        /// <summary>
        /// Shows nothing when no managed key is loaded.
        /// </summary>
        public static void ShowRefusal() {
            var managed = ManagedKey;
            if( managed == null ) return;
            Alert.Show( string.Format( Localizer.Localized( "MDM_Refusal_message" ), Masked( managed.Key ) ), Localizer.Localized( "MDM_Managed_title" ) );
        }

        public static void ActivateByHand() => ActivateByHand( null );

        /// <summary>
        /// Queues TryAgain behind any activation that is running; finished is invoked by TryAgain
        /// on each of its paths.
        /// </summary>
        public static void ActivateByHand(Action finished) {
            WhenIdle( () => TryAgain( finished ) );
        }

        /// <summary>
        /// The periodic check is skipped while busy or blocking. When the active location is Shared
        /// but the current license is not the shared one, the saved state is reloaded first.
        /// </summary>
        public static void CheckManagedLicense() {
            if( IsBusy || IsBlocking ) return;

            ReloadManagedKey();
            var license = AppDelegate.License.Current;
            if( license != null && AppDelegate.License.ActiveLocation == LicenseLocation.Shared && !LicenseService.IsSharedLicense( license ) ) {
                AppDelegate.License.LoadSaved();
                AppDelegate.License.ReloadLicense();
                license = AppDelegate.License.Current;
            }

            // With no license left, released policies are discarded and the policy is reloaded
            // empty before a quiet activation.
            if( license == null ) {
                LicenseService.DiscardReleasedPolicies();
                LicensePolicy.Reload( null );
                ActivateQuietly();
                return;
            }

            // Unchanged: an online check, then quiet reactivation for key-file licenses or a
            // takeover for the others. Changed: an online check and reactivation. Removed: the
            // license is released and the remaining keys are tried.
            switch( ChangeOfKeyFile( license ) ) {
            case KeyFileChange.Unchanged:
                SourceService.CheckLicenseOnline( null, license.DeviceID );
                if( !LacksManagedLicense ) return;
                if( license.ActivatedByKeyFile ) { ActivateQuietly(); return; }
                WhenUnlocked( TakeOver );
                return;
            case KeyFileChange.Changed:
                SourceService.CheckLicenseOnline( null, license.DeviceID );
                ActivateQuietly();
                return;
            case KeyFileChange.Removed:
                Release( license );
                ActivateQuietly();
                return;
            }
        }

        /// <summary>
        /// Runs on the dispatcher for each License.Changed event. The block window is refreshed
        /// only while no activation runs, since activation's completion refreshes it itself. Only a
        /// change from licensed to unlicensed, with a managed key present, starts a quiet
        /// activation.
        /// </summary>
        static void LicenseDidChange() {
            UpdateCheckTimer();
            if( blockWindow != null && !IsActivating ) RefreshBlock();

            var wasLicensed = hadLicense;
            hadLicense = AppDelegate.License.IsLicensed();
            if( hadLicense || !wasLicensed ) return;
            if( IsBusy || IsBlocking ) return;

            ReloadManagedKey();
            if( ManagedKey == null ) return;
            ActivateQuietly();
        }

        /// <summary>
        /// The timer runs only while a key file manages the license or a managed key exists. An
        /// existing timer is kept rather than recreated, and a tick that finds neither condition
        /// stops the timer through this same method.
        /// </summary>
        static void UpdateCheckTimer() {
            if( !AppDelegate.License.IsManagedByKeyFile && ManagedKey == null ) {
                checkTimer?.Stop();
                checkTimer = null;
                return;
            }
            if( checkTimer != null ) return;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromHours( 6 ) };
            timer.Tick += (_, _) => {
                if( !AppDelegate.License.IsManagedByKeyFile && ManagedKey == null ) { UpdateCheckTimer(); return; }
                CheckManagedLicense();
            };
            timer.Start();
            checkTimer = timer;
        }

        /// <summary>
        /// The first failure is presented to the user; once didNotify is set, later failures are
        /// only written to the log in English.
        /// </summary>
        static void ActivateQuietly() {
            if( IsBusy || IsBlocking ) return;
            if( IsSatisfied ) return;

            var keys = KeysToActivate();
            if( keys.Count == 0 ) return;

            Activate( keys, null, failure => {
                if( failure == null ) return;
                if( didNotify ) { AppDelegate.LogFile( "License key file: " + ReasonInEnglish( failure.Result ) ); return; }
                Present( failure );
            } );
        }

        /// <summary>
        /// A license that did not come from a key file always counts as Unchanged. With a managed
        /// key, the comparison is made against that key. Otherwise the key file at the license's
        /// location decides: Removed when the file is gone, Unchanged for any state other than Key.
        /// </summary>
        static KeyFileChange ChangeOfKeyFile(License license) {
            if (license.ActivatedByKeyFile == false) return KeyFileChange.Unchanged;

            var managed = ManagedKey;
            if (managed != null) return IsSameKey(managed.Key, license.ActivatedKey) ? KeyFileChange.Unchanged : KeyFileChange.Changed;

            var state = LicenseKeyFile.StateAt(license.Location);
            return state.Kind switch {
                LicenseKeyFileStateKind.Key => IsSameKey(state.File.Key, license.ActivatedKey) ? KeyFileChange.Unchanged : KeyFileChange.Changed,
                LicenseKeyFileStateKind.Removed => KeyFileChange.Removed,
                _ => KeyFileChange.Unchanged,
            };
        }

        /// <summary>
        /// When the license came from an unmanaged key file that still holds a key, that key goes
        /// first at the license's location. Example: with a User license from K2 and preinstalled
        /// [(User,K1),(Shared,K2),(Shared,K3)], the result is [(User,K2),(Shared,K3)].
        /// </summary>
        static List<PreinstalledLicenseKey> KeysToActivate() {
            var keys = LicenseService.PreinstalledKeys();
            if( ManagedKey != null ) return keys;

            var license = AppDelegate.License.Current;
            if( license is not { ActivatedByKeyFile: true } ) return keys;

            var state = LicenseKeyFile.StateAt( license.Location );
            if( state.Kind != LicenseKeyFileStateKind.Key || state.File == null ) return keys;

            var file = state.File;
            return keys.Where( o => o.Location != license.Location && !IsSameKey( o.Key, file.Key ) ).Prepend( new PreinstalledLicenseKey( license.Location, file.Key ) ).ToList();
        }

        /// <summary>
        /// Ignores surrounding whitespace and letter case, so " abc " matches "ABC". A null or
        /// blank key never matches anything, not even another blank key.
        /// </summary>
        public static bool IsSameKey(string key, string other) {
            var a = (key ?? "").Trim().ToUpperInvariant();
            return a.Length > 0 && a == (other ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Once the managed license is in effect, the license in the User location is released. The
        /// alert is queued once, and only if that license held a different non-empty key.
        /// </summary>
        static void ReleaseReplacedUserLicense() {
            if( HasManagedLicense == false ) return;

            var managed = ManagedKey;
            if( managed == null ) return;
            var userLicense = License.LoadFrom( LicenseLocation.User );
            if( userLicense == null ) return;
            ReleaseUserLicense( userLicense );
            if( userLicense.ActivatedKey.Length > 0 && !IsSameKey( userLicense.ActivatedKey, managed.Key ) && !didTakeOver ) {
                didTakeOver = true;
                WhenUnlocked( () => Alert.Show( string.Format( Localizer.Localized( "MDM_Takeover_message" ), Masked( managed.Key ) ), Localizer.Localized( "MDM_Managed_title" ) ) );
            }
        }

        /// <summary>
        /// Works only when the current license is in the Shared location. The user license is
        /// unregistered unless its device ID matches, ignoring case, and its file is then
        /// destroyed.
        /// </summary>
        static void ReleaseUserLicense(License userLicense) {
            var current = AppDelegate.License.Current;
            if( current is not { Location: LicenseLocation.Shared } ) return;

            if( !string.Equals( userLicense.DeviceID, current.DeviceID, StringComparison.OrdinalIgnoreCase ) ) SourceService.Unregister( userLicense.Sign );
            userLicense.Destroy();
        }

        /// <summary>
        /// Unregisters the previous license only when its sign and device ID both differ from the
        /// new license and its device ID still belongs to this device.
        /// </summary>
        static void UnregisterReplaced(License replaced, License license) {
            if( replaced == null || license == null ) return;
            if( replaced.Sign == license.Sign ) return;
            if( string.Equals( replaced.DeviceID, license.DeviceID, StringComparison.OrdinalIgnoreCase ) ) return;
            if( !LicenseService.CheckDeviceIdentify( replaced.DeviceID ) ) return;

            SourceService.Unregister( replaced.Sign );
        }

        /// <summary>
        /// Resets the policy kept for the license's location, unregisters its sign and removes the
        /// current license.
        /// </summary>
        static void Release(License license) {
            LicenseService.KeepPolicy( null, license.Location );
            SourceService.Unregister( license.Sign );
            AppDelegate.License.Remove( false );
        }

        public static void WhenIdle(Action block) {
            if( !IsBusy ) block();
            else waitingForAnswer.Add( block );
        }

        /// <summary>
        /// The queue is copied and cleared before it runs, because a block may queue more work
        /// through WhenIdle. Nothing runs while IsPending or IsActivating is still set.
        /// </summary>
        static void RunWaiting() {
            if( IsBusy ) return;

            var blocks = waitingForAnswer.ToList();
            waitingForAnswer.Clear();
            foreach( var block in blocks ) block();
        }

        class Failure {
            public string Key { get; }
            public LicenseActivationResult Result { get; }

            public Failure(string key, LicenseActivationResult result) {
                Key = key; Result = result;
            }
        }

        enum KeyFileChange { Unchanged, Changed, Removed }

        /// <summary>
        /// Runs recursively, one key per call. failure keeps the first failure, so later results
        /// never overwrite it; for example, with keys [A,B] where A is OutOfSeats and B is Network,
        /// the completion receives A's OutOfSeats.
        /// </summary>
        static void Activate(List<PreinstalledLicenseKey> keys, Failure failure, Action<Failure> completion) {
            IsActivating = true;
            if( !IsSatisfied ) {
                var managed = ManagedKey;
                var other = managed != null ? LicenseService.SharedLicense() : null;
                // If the shared license already carries the managed key under another sign,
                // License.Check runs before any network request.
                if( other != null && other.Sign != AppDelegate.License.Current?.Sign && IsSameKey( managed.Key, other.ActivatedKey ) ) AppDelegate.License.Check();
            }
            if( IsSatisfied ) { FinishActivating( null, completion ); return; }
            if(keys.Count == 0) { FinishActivating( failure, completion ); return; }

            var next = keys[ 0 ];
            var rest = keys.Skip( 1 ).ToList();
            // An empty key, or a Shared key that cannot be saved, is skipped with a local failure
            // and never sent to Register.
            if( next.Key.Length == 0 ) { Activate( rest, failure ?? new Failure( next.Key, new LicenseActivationResult( LicenseActivationKind.InvalidKey, "", 0 ) ), completion ); return; }
            if( next.Location == LicenseLocation.Shared && !LicenseService.CanSaveSharedLicense() ) { Activate( rest, failure ?? new Failure( next.Key, new LicenseActivationResult( LicenseActivationKind.CannotSave, "", 0 ) ), completion ); return; }

            // The license in effect before registration is captured so that it can be released or
            // unregistered once the new license succeeds.
            var replaced = AppDelegate.License.Current;
            SourceService.Register( next.Key, next.Location, true, result => {
                if( result.Kind == LicenseActivationKind.Success ) {
                    // A change from User to Shared destroys the old user license; any other
                    // replacement is only unregistered.
                    if( replaced?.Location == LicenseLocation.User && AppDelegate.License.Current?.Location == LicenseLocation.Shared ) ReleaseUserLicense( replaced );
                    else UnregisterReplaced( replaced, AppDelegate.License.Current );
                    FinishActivating( null, completion );
                }
                else if( result.Kind == LicenseActivationKind.Superseded ) { FinishActivating( failure, completion ); if( !IsBlocking ) TryAgain(); }
                else Activate( rest, failure ?? new Failure( next.Key, result ), completion );
            } );
        }

        /// <summary>
        /// IsActivating is cleared before completion runs, so callbacks such as RefreshBlock or
        /// TryAgain see the object as idle; RunWaiting comes last.
        /// </summary>
        static void FinishActivating(Failure failure, Action<Failure> completion) {
            IsActivating = false;
            UpdateCheckTimer();
            completion( failure );
            RunWaiting();
        }

        public static void TryAgain() => TryAgain( null );

        /// <summary>
        /// When an activation is already running, the retry is queued behind it; finished is
        /// invoked on every path.
        /// </summary>
        public static void TryAgain(Action finished) {
            if( IsSatisfied ) { finished?.Invoke(); return; }
            if( IsActivating ) { WhenIdle( () => TryAgain( finished ) ); return; }
            var keys = KeysToActivate();
            if (keys.Count == 0) { finished?.Invoke(); return; }

            Activate( keys, null, failure => { if( failure != null ) Present( failure ); finished?.Invoke(); } );
        }

        /// <summary>
        /// didNotify is set immediately, before the alert has been shown.
        /// </summary>
        static void Present(Failure failure) {
            didNotify = true;
            WhenUnlocked( () => ShowAlert( failure ) );
        }

        /// <summary>
        /// Does nothing when there is no Application or dispatcher. The lock is checked inside the
        /// posted action, and a single one-second timer then flushes every queued action once the
        /// passcode unlocks.
        /// </summary>
        static void WhenUnlocked(Action block) {
            var dispatcher = Application.Current?.Dispatcher;
            if( dispatcher == null ) return;
            dispatcher.BeginInvoke( (Action)(() => {
            if (!App.LocalPasscode.IsLocked) { block(); return; }

            waitingForUnlock.Add(block);
            if (unlockTimer != null) return;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => {
                if (App.LocalPasscode.IsLocked) return;
                timer.Stop();
                unlockTimer = null;
                var blocks = waitingForUnlock.ToList();
                waitingForUnlock.Clear();
                foreach (var b in blocks) b();
            };
            timer.Start();
            unlockTimer = timer;
            }), DispatcherPriority.Normal );
        }

        /// <summary>
        /// The alert is dropped if the license has become satisfied by the time it runs. During an
        /// activation it is dropped and didNotify is reset, so the next failure is presented again.
        /// </summary>
        static void ShowAlert(Failure failure) {
            if( IsSatisfied ) return;
            if( IsActivating ) { didNotify = false; return; }
            var licensed = AppDelegate.License.IsLicensed();
            var required = ManagedKey?.IsRequired == true;
            var reason = Reason( failure.Result );
            if (required) reason += "\n\n" + Localizer.Localized("MDM_Cant_open_until_activated");
            else if (licensed) reason += "\n\n" + Localizer.Localized("MDM_Keeps_current_license");

            var buttons = new List<LicenseActivationButton>();
            switch (failure.Result.Kind) {
            case LicenseActivationKind.Network:
            case LicenseActivationKind.Failed:
                buttons.Add(new LicenseActivationButton(Localizer.Localized("MDM_Try_Again"), TryAgain, true));
                break;
            case LicenseActivationKind.OutOfSeats:
            case LicenseActivationKind.Expired:
                if (failure.Result.ContactEmail.Length > 0) buttons.Add(new LicenseActivationButton(Localizer.Localized("MDM_Email_License_Owner"), () => EmailLicenseOwner(failure.Result.ContactEmail, failure), true));
                break;
            }
            if (failure.Result.Kind == LicenseActivationKind.Expired) buttons.Add(new LicenseActivationButton(Localizer.Localized("Pref_Download_Old_Build"), () => DownloadBuild(failure.Key), true));
            if (licensed == false && required == false) buttons.Add(new LicenseActivationButton(Localizer.Localized("MDM_Try_Another_Key"), () => AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.License), true));
            // The closing button reads Ok when a license exists or a key is required, and offers
            // the free version otherwise.
            buttons.Add(new LicenseActivationButton((licensed || required) ? Localizer.Localized("Ok") : Localizer.Localized("MDM_Use_Free_Version"), () => { }, true));

            var window = new LicenseActivationWindow();
            var owner = AppDelegate.GetOwnerWindow();
            // The alert is centered on the owner window only when that window is loaded.
            if (owner != null && owner.IsLoaded) {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.ShowInTaskbar = false;
            window.SetContent(string.Format(Localizer.Localized("MDM_Activate_license_key"), Masked(failure.Key)), reason, false, buttons, true);
            window.ShowDialog();
        }

        /// <summary>
        /// CannotSave names the shared folder; any kind not listed falls back to the generic
        /// failure text.
        /// </summary>
        static string Reason(LicenseActivationResult result) => result.Kind switch {
            LicenseActivationKind.Network => Localizer.Localized("MDM_Reason_network"),
            LicenseActivationKind.OutOfSeats => Localizer.Localized("MDM_Reason_out_of_seats"),
            LicenseActivationKind.Expired => Localizer.Localized("MDM_Reason_expired"),
            LicenseActivationKind.InvalidKey => Localizer.Localized("MDM_Reason_invalid_key"),
            LicenseActivationKind.BuildRemoved => Localizer.Localized("MDM_Reason_build_removed"),
            LicenseActivationKind.CannotSave => string.Format(Localizer.Localized("MDM_Reason_cannot_save"), LicenseFiles.SharedFolder),
            _ => Localizer.Localized("MDM_Reason_failed"),
        };

        /// <summary>
        /// Fixed English texts used for the log and for the owner email.
        /// </summary>
        static string ReasonInEnglish(LicenseActivationResult result) => result.Kind switch {
            LicenseActivationKind.Network => "MelsaVel couldn't reach the license server. Check your network connection and try again.",
            LicenseActivationKind.OutOfSeats => "All seats on this license are in use.",
            LicenseActivationKind.Expired => "This version of MelsaVel was released after the license's updates ended.",
            LicenseActivationKind.InvalidKey => "This license key isn't valid.",
            LicenseActivationKind.BuildRemoved => "This build was removed from the registry. Update MelsaVel and try again.",
            LicenseActivationKind.CannotSave => "MelsaVel couldn't save the license in " + LicenseFiles.SharedFolder + ".",
            _ => "MelsaVel couldn't activate this license key.",
        };

        /// <summary>
        /// Keeps the last four characters, so "ABCD-1234" becomes "****1234"; a key of four
        /// characters or fewer is shown whole after the stars.
        /// </summary>
        public static string Masked(string key) {
            return "****" + (key.Length > 4 ? key.Substring(key.Length - 4) : key);
        }

        /// <summary>
        /// Builds a mailto link whose subject and body are percent-encoded; in the address, @ and +
        /// are kept as they are.
        /// </summary>
        static void EmailLicenseOwner(string contactEmail, Failure failure) {
            var machine = Environment.MachineName;
            var subject = "MelsaVel activation failed on " + machine;
            var body = string.Join("\r\n", new[] {
                "MelsaVel couldn't activate the license key on this PC.",
                "",
                "License key: " + Masked(failure.Key),
                "Reason: " + ReasonInEnglish(failure.Result),
                "PC: " + machine,
                "Windows: " + SystemService.GetOS(),
                "MelsaVel: " + App.ApplicationVersion + " (" + App.BuildNumber + ")",
            });
            AppDelegate.OpenURL("mailto:" + PercentEncoded(contactEmail, "@+") + "?subject=" + PercentEncoded(subject) + "&body=" + PercentEncoded(body));
        }

        // %XX for every byte of the text except unreserved characters and the ones that have to stay.
        static string PercentEncoded(string text, string keeping = "") {
            var unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
            var result = new System.Text.StringBuilder();
            // Works on UTF-8 bytes, so a non-ASCII character becomes several escapes: "é" turns
            // into "%C3%A9", and "a b" into "a%20b".
            foreach (var units in System.Text.Encoding.UTF8.GetBytes(text)) {
                var x = (char)units;
                if (units < 128 && (unreserved.IndexOf(x) >= 0 || keeping.IndexOf(x) >= 0)) result.Append(x);
                else result.Append('%').Append(units.ToString("X2"));
            }
            return result.ToString();
        }
    }
}
