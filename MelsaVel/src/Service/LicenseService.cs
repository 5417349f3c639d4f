using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelsaVel.Source.Windows;
using Microsoft.Win32;
using License = MelsaVel.Source.Models.License;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The licences saved on this PC (one per location) and which one is in use. A licence counts
    /// (<see cref="IsLicensed"/>) only once the licence server has confirmed it in this run, for
    /// this device; the file alone proves nothing.
    /// </summary>
    public class LicenseService
    {
        private static readonly object gate = new object();
        private static List<string> deviceIDs;

        private License userLicense;
        private License sharedLicense;
        /// <summary>The signature of the licence the server last confirmed; null when none is.</summary>
        private string confirmedSign;

        /// <summary>Raised when the licence in use, or whether it is confirmed, changes.</summary>
        public event EventHandler Changed;

        /// <summary>The licence in use; null when none is saved.</summary>
        public License Current { get; private set; }

        /// <summary>Where the licence in use is kept; null without one.</summary>
        public LicenseLocation? ActiveLocation => Current?.Location;

        public bool IsManagedByKeyFile => Current?.ActivatedByKeyFile == true;

        public string LicenseKey => Current?.ActivatedKey ?? "";

        /// <summary>
        /// Days left until the licence's updates end: negative once they have ended, 0 when the
        /// licence names no end (or there is no licence).
        /// </summary>
        public int DayBeforeExpiration
        {
            get
            {
                if (Current?.UpdatesUntil is not DateTime until) return 0;
                return (int)Math.Floor((until.ToLocalTime().Date - DateTime.Today).TotalDays);
            }
        }

        /// <summary>True only for a licence of this device that the licence server has confirmed.</summary>
        public bool IsLicensed()
        {
            var license = Current;
            return license != null
                && license.Sign.Length > 0
                && license.Sign == confirmedSign
                && CheckDeviceIdentify(license.DeviceID);
        }

        public string GetSign()
        {
            return Current?.Sign ?? "";
        }

        /// <summary>
        /// Reads the saved licences of both locations and takes the one to use: this device's
        /// shared licence before its own one. A licence not yet confirmed is checked with the server.
        /// </summary>
        public void LoadSaved()
        {
            userLicense = License.LoadFrom(LicenseLocation.User);
            sharedLicense = License.LoadFrom(LicenseLocation.Shared);
            Current = Choose();
            CheckOnlineIfNeeded();
        }

        /// <summary>
        /// Takes the licence to use again among the saved ones, applies its policy, and tells the
        /// listeners when it changed.
        /// </summary>
        public void ReloadLicense()
        {
            var previous = Current;
            Current = Choose();
            LicensePolicy.Reload(Current);
            if (previous?.Sign != Current?.Sign || previous?.Location != Current?.Location)
                Changed?.Invoke(this, EventArgs.Empty);
            CheckOnlineIfNeeded();
        }

        /// <summary>Looks at the licence files again, for example after another copy of the app changed them.</summary>
        public void Check()
        {
            userLicense = License.LoadFrom(LicenseLocation.User);
            sharedLicense = License.LoadFrom(LicenseLocation.Shared);
            ReloadLicense();
        }

        /// <summary>
        /// Removes the licence in use (its file); with <paramref name="unregister"/> its seat on the
        /// server is freed too.
        /// </summary>
        public void Remove(bool unregister)
        {
            var license = Current;
            if (license == null) return;
            if (unregister) SourceService.Unregister(license.Sign);
            license.Destroy();
            if (confirmedSign == license.Sign) confirmedSign = null;
            userLicense = License.LoadFrom(LicenseLocation.User);
            sharedLicense = License.LoadFrom(LicenseLocation.Shared);
            ReloadLicense();
            NotifyOtherCopies();
        }

        /// <summary>Called with the server's answer about a licence: confirmed or not.</summary>
        internal void SetConfirmed(string sign, bool confirmed)
        {
            bool wasLicensed = IsLicensed();
            if (confirmed) confirmedSign = sign;
            else if (confirmedSign == sign) confirmedSign = null;
            if (wasLicensed != IsLicensed())
                Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Tells another running copy of the app that the licence files changed.</summary>
        internal static void NotifyOtherCopies()
        {
            try
            {
                AppUtils.CheckAndSendPathToRunningApplication("melsavel_license_updated");
            }
            catch (Exception e)
            {
                AppDelegate.Logger("Can't tell the other copy about the license: " + e.Message);
            }
        }

        private License Choose()
        {
            if (sharedLicense != null && CheckDeviceIdentify(sharedLicense.DeviceID)) return sharedLicense;
            if (userLicense != null && CheckDeviceIdentify(userLicense.DeviceID)) return userLicense;
            return userLicense ?? sharedLicense;
        }

        private void CheckOnlineIfNeeded()
        {
            var license = Current;
            if (license != null && license.Sign != confirmedSign && CheckDeviceIdentify(license.DeviceID))
                SourceService.CheckLicenseOnline(null, license.DeviceID);
        }

        #region Devices

        /// <summary>
        /// The ids this PC goes by: its own (from the Windows machine id), and the one all users
        /// share once a shared licence made it (kept in the shared folder).
        /// </summary>
        public static List<string> GetDeviceIDs()
        {
            var ids = new List<string> { MachineDeviceID() };
            string shared = ReadSharedDeviceID();
            if (!string.IsNullOrEmpty(shared) && !ids.Contains(shared, StringComparer.OrdinalIgnoreCase)) ids.Add(shared);
            lock (gate) deviceIDs = ids;
            return ids;
        }

        public static void RefreshDeviceIDs()
        {
            AppDelegate.DeviceIDs = GetDeviceIDs();
        }

        /// <summary>True when the id is one of this PC's.</summary>
        public static bool CheckDeviceIdentify(string deviceID)
        {
            if (string.IsNullOrWhiteSpace(deviceID)) return false;
            List<string> ids;
            lock (gate) ids = deviceIDs;
            ids ??= GetDeviceIDs();
            return ids.Contains(deviceID.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The device id a licence of <paramref name="location"/> is registered for; the shared one is made when missing.</summary>
        internal static string DeviceIDFor(LicenseLocation location)
        {
            if (location != LicenseLocation.Shared) return MachineDeviceID();
            string shared = ReadSharedDeviceID();
            if (!string.IsNullOrEmpty(shared)) return shared;
            shared = Guid.NewGuid().ToString("D").ToUpperInvariant();
            LicenseFiles.Write(Encoding.UTF8.GetBytes(shared), LicenseFiles.PathOf(LicenseLocation.Shared, LicenseFiles.SharedIDFileName), LicenseLocation.Shared);
            RefreshDeviceIDs();
            return shared;
        }

        private static string MachineDeviceID()
        {
            string machine = null;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machine = key?.GetValue("MachineGuid") as string;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(machine)) machine = Environment.MachineName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine));
            return new Guid(hash.AsSpan(0, 16)).ToString("D").ToUpperInvariant();
        }

        private static string ReadSharedDeviceID()
        {
            try
            {
                var bytes = LicenseFiles.Read(LicenseFiles.PathOf(LicenseLocation.Shared, LicenseFiles.SharedIDFileName), LicenseLocation.Shared);
                return bytes == null ? null : Encoding.UTF8.GetString(bytes).Trim();
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        #endregion

        #region Key files, shared licence, policies

        /// <summary>The keys the key files hold: the shared (managed) one first, then the user's.</summary>
        public static List<PreinstalledLicenseKey> PreinstalledKeys()
        {
            var keys = new List<PreinstalledLicenseKey>();
            foreach (var location in new[] { LicenseLocation.Shared, LicenseLocation.User })
            {
                var state = LicenseKeyFile.StateAt(location);
                if (state.Kind == LicenseKeyFileStateKind.Key && state.File != null)
                    keys.Add(new PreinstalledLicenseKey(location, state.File.Key));
            }
            return keys;
        }

        public static License SharedLicense()
        {
            return License.LoadFrom(LicenseLocation.Shared);
        }

        /// <summary>True when <paramref name="license"/> is the one the shared licence file holds now.</summary>
        public static bool IsSharedLicense(License license)
        {
            if (license == null || license.Location != LicenseLocation.Shared) return false;
            return SharedLicense()?.Sign == license.Sign;
        }

        public static bool CanSaveSharedLicense()
        {
            return LicenseFiles.CanWriteShared(LicenseFiles.PathOf(LicenseLocation.Shared, LicenseFiles.LicenseFileName));
        }

        /// <summary>Keeps the policy of the licence at a location (null removes it), for runs without an answer.</summary>
        public static void KeepPolicy(LicensePolicyModel policy, LicenseLocation location)
        {
            string path = LicenseFiles.PathOf(location, LicenseFiles.PolicyFileName);
            try
            {
                if (policy == null) LicenseFiles.Remove(path, location);
                else LicenseFiles.Write(Encoding.UTF8.GetBytes(policy.ToJson()), path, location);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                AppDelegate.Logger("Can't keep the license policy " + path + ": " + e.Message);
            }
        }

        /// <summary>The policy kept for the licence in use, else the one kept at either location; null for none.</summary>
        public static LicensePolicyModel KeptPolicy()
        {
            var active = AppDelegate.License?.ActiveLocation;
            var order = active == LicenseLocation.User
                ? new[] { LicenseLocation.User, LicenseLocation.Shared }
                : new[] { LicenseLocation.Shared, LicenseLocation.User };
            foreach (var location in order)
            {
                try
                {
                    var bytes = LicenseFiles.Read(LicenseFiles.PathOf(location, LicenseFiles.PolicyFileName), location);
                    if (bytes == null || bytes.Length == 0) continue;
                    var policy = LicensePolicyModel.FromJson(Encoding.UTF8.GetString(bytes));
                    if (policy != null) return policy;
                }
                catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
                {
                    AppDelegate.Logger("Can't read the license policy: " + e.Message);
                }
            }
            return null;
        }

        /// <summary>Removes the policies kept at locations that no longer hold a licence.</summary>
        public static void DiscardReleasedPolicies()
        {
            foreach (var location in new[] { LicenseLocation.User, LicenseLocation.Shared })
            {
                if (License.LoadFrom(location) == null)
                    KeepPolicy(null, location);
            }
        }

        #endregion
    }
}
