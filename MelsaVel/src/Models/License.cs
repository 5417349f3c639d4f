using System;
using System.Globalization;
using System.Text.Json;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A licence as the licence server issued it for one device, kept in the licence file
    /// (.licensewindows) of its location. The file only records the licence: whether it is in force
    /// is for the server to confirm (see <see cref="LicenseService.IsLicensed"/>).
    /// </summary>
    public class License
    {
        public string DeviceID { get; private set; } = "";
        public LicenseLocation Location { get; private set; }
        /// <summary>The key the licence was activated with.</summary>
        public string ActivatedKey { get; private set; } = "";
        /// <summary>True when it was activated from a key file rather than typed in.</summary>
        public bool ActivatedByKeyFile { get; private set; }
        /// <summary>The server's signature of the licence, which names it to the server.</summary>
        public string Sign { get; private set; } = "";
        /// <summary>The policy the licence came with; null for none.</summary>
        public LicensePolicyModel Policy { get; private set; }
        /// <summary>The last day the licence gets updates, when the server named one.</summary>
        internal DateTime? UpdatesUntil { get; private set; }

        /// <summary>The licence kept at a location; null when there is none or the file is no licence.</summary>
        public static License LoadFrom(LicenseLocation location)
        {
            string path = LicenseFiles.PathOf(location, LicenseFiles.LicenseFileName);
            byte[] bytes;
            try
            {
                bytes = LicenseFiles.Read(path, location);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                AppDelegate.Logger("Can't read the license " + path + ": " + e.Message);
                return null;
            }
            if (bytes == null || bytes.Length == 0) return null;
            return Parse(bytes, location);
        }

        internal static License Parse(byte[] bytes, LicenseLocation location)
        {
            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                var license = new License
                {
                    Location = location,
                    DeviceID = Text(root, "device_id"),
                    ActivatedKey = Text(root, "license_key"),
                    Sign = Text(root, "sign"),
                    ActivatedByKeyFile = root.TryGetProperty("activated_by_key_file", out var byKeyFile) && byKeyFile.ValueKind == JsonValueKind.True,
                    Policy = root.TryGetProperty("policy", out var policy) ? LicensePolicyModel.From(policy) : null,
                };
                if (DateTime.TryParse(Text(root, "updates_until"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var until))
                    license.UpdatesUntil = until;
                // Without its signature and device a file names no licence.
                if (license.Sign.Length == 0 || license.DeviceID.Length == 0) return null;
                return license;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Removes the licence's file.</summary>
        public void Destroy()
        {
            LicenseFiles.Remove(LicenseFiles.PathOf(Location, LicenseFiles.LicenseFileName), Location);
        }

        private static string Text(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        }
    }
}
