using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Libraries;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The app's passcode lock: LocalPasscodeService as App.LocalPasscode runs it (a new instance
    /// stands for a new start), the passcode in the encrypted credential file. The passcode is set
    /// through the calls the preferences' Security tab makes (its box: TurnOnLocalPasscode after
    /// PasscodeSetupWindow, TurnOffLocalPasscode after PasscodeConfirmationWindow; its delay list:
    /// ChangePasscodeDelay; Change Passcode: ChangeLocalPasscode). Locking and unlocking the windows
    /// (LockAllWindows, UnlockAllWindows) walk WPF's Application windows, and no WPF Application can
    /// be made here: the tests stop at the step below them, the check that decides
    /// (IsPasscodeEnabled, which has ApplicationLoaded lock, and Validate, which has the overlay
    /// unlock).
    /// The credential file is the one ConnectionStoreTests writes, so this class runs in its
    /// collection, and each test puts the passcode back as it found it.
    /// </summary>
    [Collection("Saved connections")]
    public class LocalPasscodeTests : IDisposable
    {
        private const int FiveMinutes = 5 * 60 * 1000;
        private readonly string passcodeBefore;
        private readonly int delayBefore;

        private static string CredentialPath => Constants.HomePath + "\\.tpcredentials";

        /// <summary>The credential file and every copy of it (.bak, .tmp, kept aside).</summary>
        private static List<string> CredentialFiles() => Directory.GetFiles(Path.GetDirectoryName(CredentialPath))
            .Where(path => path.StartsWith(CredentialPath, StringComparison.Ordinal)).ToList();

        public LocalPasscodeTests()
        {
            // The credential file's key as ConnectionStoreTests' static constructor saves it.
            ConnectionStoreTests.FormConnection();
            ConnectionService.InitPasscodeAsync();
            passcodeBefore = ConnectionService.Passcode;
            delayBefore = ConnectionService.PasscodeDelay;
        }

        public void Dispose()
        {
            ConnectionService.SavePasscode(passcodeBefore);
            ConnectionService.SavePasscodeDelay(delayBefore);
        }

        private static bool OnDisk(string text)
        {
            var bytes = Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(text));
            return CredentialFiles().Any(path => Encoding.Latin1.GetString(File.ReadAllBytes(path)).Contains(bytes, StringComparison.Ordinal));
        }

        /// <summary>
        /// A passcode turned on and a five-minute delay chosen: the credential file holds neither in
        /// plain text; the next start reads them back from it (ApplicationLoaded's
        /// InitPasscodeAsync), finds the lock on, refuses a wrong passcode and takes the right one;
        /// leaving the app and coming back within the delay does not lock it.
        /// </summary>
        [Fact]
        public void PasscodeTurnedOnLocksTheNextStartUntilItIsGiven()
        {
            var passcode = "lp-4711 <&> ü";
            var preferences = new LocalPasscodeService();
            preferences.TurnOnLocalPasscode(passcode);
            preferences.ChangePasscodeDelay(FiveMinutes);

            Assert.True(File.Exists(CredentialPath));
            Assert.False(OnDisk("lp-4711"));
            Assert.False(OnDisk(ConnectionService.PasscodeName));

            var start = new LocalPasscodeService();
            ConnectionService.InitPasscodeAsync();
            Assert.True(ConnectionService.IsPasscodeEnabled);
            Assert.False(start.Validate("lp-4711 <&> Ü"));
            Assert.True(start.Validate(passcode));
            Assert.Equal(FiveMinutes, ConnectionService.PasscodeDelay);

            // Away and back well within the delay: ActivateApplication does not lock (locking
            // would reach WPF and throw here).
            start.DeactiveApplication();
            Assert.True(start.IsDeactivated);
            Assert.InRange(start.DeactivatedTime.Value, DateTime.Now.AddSeconds(-10), DateTime.Now.AddSeconds(1));
            start.ActivateApplication();
            Assert.False(start.IsLocked);
            Assert.False(start.IsDeactivated);
            Assert.Null(start.DeactivatedTime);
        }

        /// <summary>A changed passcode keeps the delay chosen before (SavePasscode carries it over).</summary>
        [Fact]
        public void ChangedPasscodeKeepsTheDelay()
        {
            var preferences = new LocalPasscodeService();
            preferences.TurnOnLocalPasscode("lp-old");
            preferences.ChangePasscodeDelay(FiveMinutes);
            preferences.ChangeLocalPasscode("lp-new");

            ConnectionService.InitPasscodeAsync();
            Assert.True(preferences.Validate("lp-new"));
            Assert.Equal(FiveMinutes, ConnectionService.PasscodeDelay);
        }

        /// <summary>
        /// A passcode turned off: the next start (ApplicationLoaded, which would lock through WPF
        /// when the passcode were on) leaves the app unlocked, any passcode passes, a delay chosen
        /// while it is off is not saved, and leaving the app starts no lock timer.
        /// </summary>
        [Fact]
        public void TurnedOffPasscodeLeavesTheAppUnlocked()
        {
            var preferences = new LocalPasscodeService();
            preferences.TurnOnLocalPasscode("lp-off");
            preferences.ChangePasscodeDelay(FiveMinutes);
            preferences.TurnOffLocalPasscode();
            preferences.ChangePasscodeDelay(2 * FiveMinutes);

            var start = new LocalPasscodeService();
            start.ApplicationLoaded();
            Assert.False(ConnectionService.IsPasscodeEnabled);
            Assert.False(start.IsLocked);
            Assert.True(start.Validate("anything"));
            Assert.Equal(0, ConnectionService.PasscodeDelay);
            start.DeactiveApplication();
            Assert.False(start.IsDeactivated);
        }

        /// <summary>
        /// The forgotten-passcode reset (ResetPasscode's step below its two alerts,
        /// CleanupAllConnectionAndGroups): the local list's connections and groups are gone, the
        /// credential file (and its copies) is moved aside, so the passcode is off at once; a new
        /// passcode from the setup window then starts a fresh file without the old delay, and the
        /// app going to the background with that delay of 0 must not throw (System.Timers.Timer
        /// refuses an interval of 0). The lists and credential file are put back afterwards, for the
        /// other classes of the collection.
        /// </summary>
        [Fact]
        public async Task ForgottenPasscodeResetDeletesTheListsAndTheCredentialFile()
        {
            var paths = new[] { "\\Connections.plist", "\\ConnectionGroups.plist", "\\.tpcredentials", "\\.tpcredentials.bak", "\\.tpcredentials.tmp" }
                .Select(name => Constants.HomePath + name).ToList();
            var kept = paths.ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);
            try
            {
                var group = new ConnectionGroup { Name = "lp reset group" };
                var groupRecord = group.BuildRaw();
                groupRecord["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
                group.InitData(groupRecord, group.SourceID);
                ConnectionService.CreateGroup(group);
                group.Save();
                var connection = ConnectionStoreTests.FormConnection();
                ConnectionService.CreateConnection(connection);
                connection.Save();
                await ConnectionService.FlushConnectionCredentialAsync(connection);
                new LocalPasscodeService().TurnOnLocalPasscode("lp-forgotten");
                var asideBefore = CredentialFiles();

                ConnectionService.CleanupAllConnectionAndGroups();

                var roots = ConnectionService.LoadConnectionListSnapshot().Roots;
                Assert.Empty(roots.OfType<Connection>());
                Assert.Empty(roots.OfType<ConnectionGroup>());
                Assert.False(File.Exists(CredentialPath));
                Assert.False(File.Exists(CredentialPath + ".bak"));
                Assert.Contains(CredentialFiles().Except(asideBefore),
                    path => path.StartsWith(CredentialPath + ".unreadable-", StringComparison.Ordinal));
                Assert.False(ConnectionService.IsPasscodeEnabled);

                var service = new LocalPasscodeService();
                service.ChangeLocalPasscode("lp-after-reset");
                await ConnectionService.InitPasscodeAsync();
                Assert.True(service.Validate("lp-after-reset"));
                Assert.Equal(0, ConnectionService.PasscodeDelay);
                service.DeactiveApplication();
                Assert.True(service.IsDeactivated);
            }
            finally
            {
                foreach (var pair in kept)
                {
                    if (pair.Value != null) File.WriteAllBytes(pair.Key, pair.Value);
                    else File.Delete(pair.Key);
                }
                await ConnectionService.InitPasscodeAsync();
            }
        }
    }
}
