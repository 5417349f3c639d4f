/*
 * Builds uuids from bytes kept in network order; a name-based uuid takes the first 16 bytes of the
 * id's SHA-256 hash and sets the version-8 and RFC variant bits.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelsaVel.Source.MCP
{
	public static partial class MCPConnectionResolver
	{
		// Formats the bytes, in network byte order, as a uuid string and parses it.
		private static Guid UuidFromNetworkOrder(byte[] bytes)
		{
			var value = new StringBuilder(36);
			for (var index = 0; index < bytes.Length; index++)
			{
				if (index is 4 or 6 or 8 or 10)
				{
					value.Append('-');
				}
				value.Append(bytes[index].ToString("x2"));
			}
			// Parsing the text keeps the bytes in printed order, whereas Guid's byte-array
			// constructor would read the first three fields little-endian.
			return Guid.ParseExact(value.ToString(), "D");
		}

		private static Guid NameBasedUuid(string id)
		{
			byte[] hashed;
			using (var sha = SHA256.Create())
			{
				hashed = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
			}
			var bytes = new byte[16];
			Array.Copy(hashed, bytes, 16);
			bytes[6] = (byte)((bytes[6] & 0x0f) | 0x80);
			bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
			return UuidFromNetworkOrder(bytes);
		}
	}
}
