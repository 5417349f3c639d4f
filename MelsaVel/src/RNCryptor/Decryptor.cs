// Stands in for the RNCryptor library's Decryptor, which no registry here serves: it reads the
// payloads that src/RNCryptor/Encryptor.cs writes (see Cryptor.cs for the format). Decrypt returns
// null when the HMAC does not match, that is for a wrong password or a damaged payload.
using System;
using System.IO;
using System.Security.Cryptography;

namespace RNCryptor
{
    public class Decryptor : Cryptor
    {
        public byte[] Decrypt(byte[] encryptedBytes, string password)
        {
            // The payload starts with one schema byte and one options byte, then the key salt, the
            // HMAC salt and the IV; the ciphertext follows, and the last hmacLength bytes are the
            // HMAC.
            int headerLength = 2 + saltLength + saltLength + ivLength;
            // A payload too short to hold the header and the HMAC gives null, the same answer as a
            // failed check; a payload of exactly that length has an empty ciphertext.
            if (encryptedBytes == null || encryptedBytes.Length < headerLength + hmacLength) return null;

            configureSettings((Schema)encryptedBytes[0]);
            var components = new PayloadComponents();
            components.schema = new[] { encryptedBytes[0] };
            components.options = new[] { encryptedBytes[1] };
            components.salt = Slice(encryptedBytes, 2, saltLength);
            components.hmacSalt = Slice(encryptedBytes, 2 + saltLength, saltLength);
            components.iv = Slice(encryptedBytes, 2 + 2 * saltLength, ivLength);
            components.ciphertext = Slice(encryptedBytes, headerLength, encryptedBytes.Length - headerLength - hmacLength);
            components.hmac = Slice(encryptedBytes, encryptedBytes.Length - hmacLength, hmacLength);

            // The HMAC is checked in fixed time before any decryption, so bytes under a wrong
            // password or damaged bytes never reach AES.
            if (!CryptographicOperations.FixedTimeEquals(components.hmac, generateHmac(components, password))) return null;

            // The key comes from the first salt; the HMAC salt is used only by generateHmac.
            byte[] key = generateKey(components.salt, password);
            switch (aesMode)
            {
                case AesMode.CTR:
                    // CTR turns ciphertext back into plaintext with the same keystream XOR that
                    // encrypts, so the encrypt routine serves here.
                    return encryptAesCtrLittleEndianNoPadding(components.ciphertext, key, components.iv);
                default:
                    return decryptAesCbcPkcs7(components.ciphertext, key, components.iv);
            }
        }

        private byte[] decryptAesCbcPkcs7(byte[] ciphertext, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                return aes.DecryptCbc(ciphertext, iv, PaddingMode.PKCS7);
            }
        }

        private static byte[] Slice(byte[] source, int offset, int length)
        {
            var part = new byte[length];
            Array.Copy(source, offset, part, 0, length);
            return part;
        }
    }
}
