using System;
using System.Text;
using RNCryptor;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// The cipher of the oldest credential file: the RNCryptor payload the app's Encryptor writes,
    /// kept as base64 text.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>
        /// The text inside the base64 payload, or null when the password does not open it. Text that
        /// is not base64 throws, which the caller logs before it keeps the file aside.
        /// </summary>
        public static string MDecrypt(string cipherText, string password)
        {
            byte[] plain = new Decryptor().Decrypt(Convert.FromBase64String(cipherText.Trim()), password);
            return plain == null ? null : Encoding.UTF8.GetString(plain);
        }
    }
}
