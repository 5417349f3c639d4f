// Stands in for the RNCryptor library's shared part (Cryptor, Schema, AesMode, PayloadComponents),
// which no registry here serves. It carries only what src/RNCryptor/Encryptor.cs and Decryptor.cs
// use, following RNCryptor's data format: version byte, options byte, 8-byte key salt, 8-byte HMAC
// salt, 16-byte IV, ciphertext, 32-byte HMAC-SHA256; keys come from the password by PBKDF2
// (HMAC-SHA1, 10,000 rounds, 32 bytes).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace RNCryptor
{
    /// <summary>The data format version, written as the payload's first byte.</summary>
    public enum Schema : byte
    {
        V0 = 0,
        V1 = 1,
        V2 = 2,
        V3 = 3
    }

    public enum AesMode
    {
        CTR,
        CBC
    }

    /// <summary>The parts of one encrypted payload, in the order they are written.</summary>
    public class PayloadComponents
    {
        public byte[] schema;
        public byte[] options;
        public byte[] salt;
        public byte[] hmacSalt;
        public byte[] iv;
        public byte[] ciphertext;
        public byte[] hmac;
    }

    public abstract class Cryptor
    {
        protected const int saltLength = 8;
        protected const int ivLength = 16;
        protected const int hmacLength = 32;
        protected const int pbkdf2Iterations = 10000;
        protected const int keyLength = 32;

        /// <summary>Options byte: 1 marks a payload whose keys come from a password.</summary>
        protected int options;
        protected AesMode aesMode;
        /// <summary>Whether the HMAC covers the header as well as the ciphertext (V2 and later).</summary>
        protected bool hmacIncludesHeader;

        protected void configureSettings(Schema schemaVersion)
        {
            options = 1;
            switch (schemaVersion)
            {
                case Schema.V0:
                    aesMode = AesMode.CTR;
                    hmacIncludesHeader = false;
                    break;
                case Schema.V1:
                    aesMode = AesMode.CBC;
                    hmacIncludesHeader = false;
                    break;
                case Schema.V2:
                case Schema.V3:
                    aesMode = AesMode.CBC;
                    hmacIncludesHeader = true;
                    break;
                default:
                    throw new NotSupportedException("Unknown RNCryptor schema " + (int)schemaVersion);
            }
        }

        protected byte[] generateKey(byte[] salt, string password)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, pbkdf2Iterations, HashAlgorithmName.SHA1, keyLength);
        }

        protected byte[] assembleHeader(PayloadComponents components)
        {
            var header = new List<byte>();
            header.AddRange(components.schema);
            header.AddRange(components.options);
            header.AddRange(components.salt);
            header.AddRange(components.hmacSalt);
            header.AddRange(components.iv);
            return header.ToArray();
        }

        protected byte[] generateHmac(PayloadComponents components, string password)
        {
            var covered = new List<byte>();
            if (hmacIncludesHeader) covered.AddRange(assembleHeader(components));
            covered.AddRange(components.ciphertext);
            using (var hmac = new HMACSHA256(generateKey(components.hmacSalt, password)))
            {
                return hmac.ComputeHash(covered.ToArray());
            }
        }

        /// <summary>
        /// AES in counter mode, the counter starting at the IV and counted up little-endian (first
        /// byte lowest); no padding. The same call encrypts and decrypts.
        /// </summary>
        protected byte[] encryptAesCtrLittleEndianNoPadding(byte[] plaintext, byte[] key, byte[] iv)
        {
            var output = new byte[plaintext.Length];
            var counter = (byte[])iv.Clone();
            var keystream = new byte[16];
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                for (int offset = 0; offset < plaintext.Length; offset += 16)
                {
                    aes.EncryptEcb(counter, keystream, PaddingMode.None);
                    int count = Math.Min(16, plaintext.Length - offset);
                    for (int i = 0; i < count; i++) output[offset + i] = (byte)(plaintext[offset + i] ^ keystream[i]);
                    for (int i = 0; i < counter.Length && ++counter[i] == 0; i++) { }
                }
            }
            return output;
        }
    }
}
