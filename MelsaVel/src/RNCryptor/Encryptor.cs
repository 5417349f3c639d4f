/*
 * Encrypts bytes under a password into an RNCryptor-style payload made of header fields,
 * ciphertext and a trailing HMAC. Encryptor leans on inherited Cryptor members: configureSettings
 * runs first, and only then are the options and aesMode values read. generateKey derives the AES
 * key from the first salt, generateHmac builds the tag from the filled components, and
 * assembleHeader turns the components into the leading bytes. Every call draws fresh salts and IV,
 * so encrypting the same input twice gives different output.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace RNCryptor
{
    public class Encryptor : Cryptor
    {
        /// <summary>
        /// Schema used by the two-argument Encrypt overload.
        /// </summary>
        private Schema defaultSchemaVersion = Schema.V3;

        public byte[] Encrypt(byte[] plainBytes, string password)
        {
            return Encrypt(plainBytes, password, defaultSchemaVersion);
        }

        public byte[] Encrypt(byte[] plainBytes, string password, Schema schemaVersion)
        {
            // Must come before options and aesMode are read below, because the schema decides
            // them.
            configureSettings(schemaVersion);
            PayloadComponents components = new PayloadComponents();
            components.schema = new byte[] {(byte)schemaVersion};
            components.options = new byte[] { (byte)options };
            // Two independent random 8-byte salts, one for the encryption key and one passed along
            // for the HMAC; the 16-byte IV matches the AES block size.
            components.salt = generateRandomBytes(8);
            components.hmacSalt = generateRandomBytes(8);
            components.iv = generateRandomBytes(16);
            byte[] key = generateKey(components.salt, password);
            switch (aesMode)
            {
                case AesMode.CTR:
                    components.ciphertext = encryptAesCtrLittleEndianNoPadding(plainBytes, key, components.iv);
                    break;
                case AesMode.CBC:
                    components.ciphertext = encryptAesCbcPkcs7(plainBytes, key, components.iv);
                    break;
            }
            
            // Runs only after the ciphertext is set, because the tag covers the assembled
            // components.
            components.hmac = generateHmac(components, password);
            // Output order is header, then ciphertext, then the HMAC tag last.
            List<byte> encryptedPayload = new List<byte>();
            encryptedPayload.AddRange(assembleHeader(components));
            encryptedPayload.AddRange(components.ciphertext);
            encryptedPayload.AddRange(components.hmac);
            return encryptedPayload.ToArray();
        }
        #region Implementation Details
        /// <summary>
        /// AES-CBC with PKCS7 padding, so the output length is the input rounded up to the next
        /// 16-byte multiple (16 bytes of ciphertext for empty input).
        /// </summary>
        private byte[] encryptAesCbcPkcs7(byte[] plaintext, byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            ICryptoTransform AESEncrypt = aes.CreateEncryptor(key, iv);
            byte[] encryptedBytes;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, AESEncrypt, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plaintext, 0, plaintext.Length);
                }
                // Read only after the inner using has disposed the CryptoStream, which writes the
                // final padded block; reading earlier would lose it.
                encryptedBytes = memoryStream.ToArray();
            }
            return encryptedBytes;
        }
        /// <summary>
        /// Fills the buffer from the platform cryptographic random number generator.
        /// </summary>
        private byte[] generateRandomBytes(int length)
        {
            byte[] saltBytes = new byte[length];
#pragma warning disable SYSLIB0023
            RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
#pragma warning restore SYSLIB0023
            provider.GetBytes(saltBytes);
            return saltBytes;
        }
        #endregion
    }
}
