/*
 * Reads the key file at a license location and turns it into a LicenseKeyFileState: Removed when
 * there is no file or only blanks and comments, Unreadable when it can't be read, decoded or
 * parsed to a key, or Key carrying a LicenseKeyFile. StateAt gets the bytes through
 * LicenseFiles.Read and decodes them by byte-order mark. Parse then picks out a bare key line and
 * the key and require fields. The require flag survives only for the file in Shared, where it can
 * stand without a key.
 */
using System;
using System.Text;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public sealed class LicenseKeyFile : IEquatable<LicenseKeyFile>
    {
        /// <summary>
        /// The key, which may be empty when a file in Shared only requires one.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Parse sets this only together with IsManaged.
        /// </summary>
        public bool IsRequired { get; }

        /// <summary>
        /// True for the file in Shared itself.
        /// </summary>
        public bool IsManaged { get; }

        public LicenseKeyFile(string key, bool isRequired, bool isManaged)
        {
            Key = key;
            IsRequired = isRequired;
            IsManaged = isManaged;
        }

        public bool Equals(LicenseKeyFile other)
        {
            return other != null && other.Key == Key && other.IsRequired == IsRequired && other.IsManaged == IsManaged;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LicenseKeyFile);
        }

        /// <summary>
        /// Hashes Key alone; equal instances share a Key, so this agrees with Equals.
        /// </summary>
        public override int GetHashCode() => Key.GetHashCode();

        /// <summary>
        /// Null-safe comparison: two nulls are equal, a null and an instance are not.
        /// </summary>
        public static bool AreEqual(LicenseKeyFile lhs, LicenseKeyFile rhs)
        {
            if (lhs == null)
                return rhs == null;
            return lhs.Equals(rhs);
        }

        /// <summary>The key file at a location, or what it is absent as.</summary>
        public static LicenseKeyFileState StateAt(LicenseLocation location)
        {
            string path = LicenseFiles.PathOf(location, LicenseFiles.KeyFileName);
            byte[] bytes;
            string text;
            try
            {
                // IO and access errors, including the size cap and a refused link in Shared,
                // become Unreadable instead of propagating.
                bytes = LicenseFiles.Read(path, location);
            }
            catch (System.IO.IOException)
            {
                return LicenseKeyFileState.Unreadable;
            }
            catch (UnauthorizedAccessException)
            {
                return LicenseKeyFileState.Unreadable;
            }
            if (bytes == null)
                return LicenseKeyFileState.Removed;
            try
            {
                // FF FE marks little-endian UTF-16 and FE FF big-endian, and the two mark bytes
                // are skipped; anything else is strict UTF-8, whose mark, if present, stays in the
                // text for Parse to trim. The decoders throw on invalid bytes, which ends as
                // Unreadable.
                if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                    text = new UnicodeEncoding(false, false, true).GetString(bytes, 2, bytes.Length - 2);
                else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                    text = new UnicodeEncoding(true, false, true).GetString(bytes, 2, bytes.Length - 2);
                else
                    text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (ArgumentException)
            {
                return LicenseKeyFileState.Unreadable;
            }
            return Parse(text, location == LicenseLocation.Shared);
        }

        /// <summary>
        /// The key is the first non-empty, non-comment line with no "=" or ":", or a "key" field,
        /// whichever comes first.
        /// </summary>
        public static LicenseKeyFileState Parse(string text, bool isManaged)
        {
            string key = null;
            bool isRequired = false;
            bool didFindField = false;
            // CRLF is listed first so a Windows line break splits once; any empty lines left are
            // skipped anyway.
            foreach (var line in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                // The BOM trim sits between whitespace trims so a UTF-8 mark on the first line,
                // with or without spaces around it, doesn't become part of the key.
                var trimmed = line.Trim().Trim('\uFEFF').Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                    continue;
                // The first ':' or '=' splits field from value, so "key = a=b" yields the value
                // "a=b", while a bare line holding either character is read as a field, not a key.
                int separator = trimmed.IndexOfAny(new[] { ':', '=' });
                if (separator < 0)
                {
                    // Only the first bare line counts; later ones are dropped.
                    if (key == null)
                        key = trimmed;
                    continue;
                }
                didFindField = true;
                string field = trimmed.Substring(0, separator).Trim().ToLowerInvariant();
                string value = trimmed.Substring(separator + 1).Trim();
                switch (field)
                {
                    case "key":
                        if (key == null && value.Length > 0)
                            key = value;
                        break;
                    case "require":
                        if (IsOn(value))
                            isRequired = true;
                        break;
                    default:
                        AppDelegate.Logger("License key file: unknown field " + field);
                        break;
                }
            }
            // require is honored only in Shared itself.
            if (!isManaged && isRequired)
                AppDelegate.Logger("License key file: require is ignored outside " + LicenseFiles.SharedFolder);
            // "foo=1" alone gives Unreadable, because a field was found but no key; an empty or
            // comment-only file gives Removed; "require: yes" alone in Shared gives a required key
            // file with an empty key.
            if (key == null)
            {
                if (isManaged && isRequired)
                    return LicenseKeyFileState.KeyOf(new LicenseKeyFile("", isRequired: true, isManaged: true));
                if (!didFindField)
                    return LicenseKeyFileState.Removed;
                return LicenseKeyFileState.Unreadable;
            }
            // "ABC" followed by "require=on" outside Shared gives key ABC with IsRequired false.
            return LicenseKeyFileState.KeyOf(new LicenseKeyFile(key, isRequired && isManaged, isManaged));
        }

        private static bool IsOn(string value)
        {
            // Unrecognized values such as "maybe" are logged and read as on.
            switch (value.ToLowerInvariant())
            {
                case "false":
                case "no":
                case "off":
                case "0":
                    return false;
                case "on":
                case "yes":
                case "true":
                case "1":
                    return true;
                default:
                    AppDelegate.Logger("License key file: require " + value + " is read as true");
                    return true;
            }
        }
    }

    /// <summary>
    /// Kind says which case applies; File is set only for the Key kind and is null for Removed and
    /// Unreadable.
    /// </summary>
    public readonly struct LicenseKeyFileState
    {
        public LicenseKeyFileStateKind Kind { get; }
        public LicenseKeyFile File { get; }

        private LicenseKeyFileState(LicenseKeyFileStateKind kind, LicenseKeyFile file)
        {
            Kind = kind;
            File = file;
        }

        public static LicenseKeyFileState Removed => new LicenseKeyFileState(LicenseKeyFileStateKind.Removed, null);
        public static LicenseKeyFileState Unreadable => new LicenseKeyFileState(LicenseKeyFileStateKind.Unreadable, null);
        public static LicenseKeyFileState KeyOf(LicenseKeyFile file) => new LicenseKeyFileState(LicenseKeyFileStateKind.Key, file);
    }
}
