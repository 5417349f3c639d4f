/*
 * Immutable pairing of a license key string with the LicenseLocation it belongs to, both set once
 * by the constructor.
 */
namespace MelsaVel.Source.Service
{
    public sealed class PreinstalledLicenseKey
    {
        public LicenseLocation Location { get; }
        public string Key { get; }

        public PreinstalledLicenseKey(LicenseLocation location, string key)
        {
            Location = location;
            Key = key;
        }
    }
}
