using System;
using System.Security.Cryptography;
using System.Text;

namespace PELTANIX.Common.Utilities
{
    public static class SecurityHelper
    {
        /// <summary>
        /// Decrypts Base64 text that holds a 16-byte IV followed by AES-256-CBC cipher text with
        /// PKCS7 padding. The AES key is the SHA-256 hash of the key text in UTF-8. Empty text
        /// decrypts to itself.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }
            byte[] data = Convert.FromBase64String(cipherText);
            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }
    }
}
