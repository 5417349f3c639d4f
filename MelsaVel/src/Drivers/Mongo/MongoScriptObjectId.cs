using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelsaVel.Source.Drivers.Mongo;

// MongoDB `ObjectId` format: 4-byte timestamp, 5-byte process
// value, 3-byte counter. See
// https://www.mongodb.com/docs/manual/reference/method/ObjectId/.
internal static class MongoScriptObjectId
{
    // 5-byte random "process unique" segment, created once per app
    // launch and reused for every new ObjectId.
    private static readonly byte[] ProcessRandom = RandomBytes(5);
    /// <summary>
    /// The counter is shared by every Generate call in the process, so ids made within the same
    /// second still differ in their last three bytes.
    /// </summary>
    private static readonly Sequence Counter = new();

    internal static string Generate()
    {
        // Whole seconds since the Unix epoch, truncated to 32 bits and written big-endian so ids
        // sort by creation time.
        uint timestamp = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        uint counter = Counter.Next();

        byte[] bytes = new byte[12];
        bytes[0] = (byte)(timestamp >> 24 & 0xFF);
        bytes[1] = (byte)(timestamp >> 16 & 0xFF);
        bytes[2] = (byte)(timestamp >> 8 & 0xFF);
        bytes[3] = (byte)(timestamp & 0xFF);
        // Bytes 4 to 8 hold the same random value for every id generated during this launch.
        Buffer.BlockCopy(ProcessRandom, 0, bytes, 4, ProcessRandom.Length);
        // Only the low 24 bits of the counter are stored; for example counter 0x0A0B0C becomes
        // bytes 0A 0B 0C.
        bytes[9] = (byte)(counter >> 16 & 0xFF);
        bytes[10] = (byte)(counter >> 8 & 0xFF);
        bytes[11] = (byte)(counter & 0xFF);

        // Produces 24 lowercase hex characters, two per byte.
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // Parse raw bytes out of their hexadecimal string form — the
    // inverse of `Generate`'s formatting loop. Returns `null` for an
    // empty, odd-length or non-hex string.
    internal static byte[] DataFromHex(string hex)
    {
        // An odd length cannot pair into whole bytes, and an empty string is rejected instead of
        // returning an empty array.
        if (hex.Length == 0 || (hex.Length & 1) != 0)
            return null;
        var result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            int high = HexNibble(hex[i * 2]);
            int low = HexNibble(hex[i * 2 + 1]);
            if (high < 0 || low < 0)
                return null;
            // For example "3f" gives high 3 and low 15, so the byte is 0x3F.
            result[i] = (byte)((high << 4) | low);
        }
        return result;
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using RandomNumberGenerator rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    private static int HexNibble(char value)
    {
        if (value is >= '0' and <= '9') return value - '0';
        if (value is >= 'a' and <= 'f') return value - 'a' + 10;
        if (value is >= 'A' and <= 'F') return value - 'A' + 10;
        // Returning -1 lets DataFromHex reject the whole string on the first non-hex character.
        return -1;
    }

    // 3-byte big-endian counter, initialised to a random value and
    // incremented (wrapping at 2^24) under a lock.
    private sealed class Sequence
    {
        private readonly object syncRoot = new();
        private uint counter;

        internal Sequence()
        {
            byte[] bytes = RandomBytes(3);
            // The starting value is random, so separate launches do not begin counting from the
            // same number.
            counter = (uint)(bytes[0] << 16 | bytes[1] << 8 | bytes[2]);
        }

        internal uint Next()
        {
            lock (syncRoot)
            {
                // The mask wraps the counter back to 0 after 0xFFFFFF, which keeps it within three
                // bytes.
                counter = (counter + 1) & 0x00FFFFFF;
                return counter;
            }
        }
    }
}
