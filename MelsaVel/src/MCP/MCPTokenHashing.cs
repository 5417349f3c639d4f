/*
 * Supplies byte and string helpers: random bytes, URL-safe Base64, lowercase hex SHA-256 of UTF-8
 * text, and a byte comparison whose loop runs over every byte.
 */
namespace MelsaVel.Source.MCP;

using System;
using System.Security.Cryptography;
using System.Text;

internal static class MCPTokenHashing
{
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private const string HexDigits = "0123456789abcdef";

    public static byte[] RandomBytes(int count)
    {
        var buffer = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(buffer);
        return buffer;
    }

    public static string Base64UrlEncode(byte[] data)
    {
        // Swaps the two URL-unsafe characters and drops the padding, so bytes FB FF encode as
        // "-_8" instead of "+/8=".
        return Convert.ToBase64String(data)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "");
    }

    public static string Sha256LowerHex(string text)
    {
        byte[] digest;
        using (var sha = SHA256.Create())
        {
            digest = sha.ComputeHash(Utf8.GetBytes(text));
        }

        // Each digest byte becomes two characters, high nibble first, so 0xA7 gives "a7" and the
        // 32-byte digest gives 64 characters.
        var chars = new char[digest.Length * 2];
        for (int i = 0; i < digest.Length; i++)
        {
            chars[i * 2] = HexDigits[digest[i] >> 4];
            chars[i * 2 + 1] = HexDigits[digest[i] & 0x0f];
        }

        return new string(chars);
    }

    public static bool ConstantTimeEquals(string lhs, string rhs)
    {
        var lhsBytes = Utf8.GetBytes(lhs);
        var rhsBytes = Utf8.GetBytes(rhs);
        if (lhsBytes.Length != rhsBytes.Length)
        {
            return false;
        }

        // OR-ing each XOR keeps the loop running to the end instead of stopping at the first
        // differing byte. Strings of different UTF-8 length return earlier, above.
        int diff = 0;
        for (int i = 0; i < lhsBytes.Length; i++)
        {
            diff |= lhsBytes[i] ^ rhsBytes[i];
        }

        return diff == 0;
    }
}
