using System;
using System.Security.Cryptography;
using System.Text;

namespace FennoNo.SmartJobManager.Library
{
    public static class CryptoExtensions
    {
        /// <summary>
        /// Encrypts the text using DPAPI.
        /// </summary>
        /// <param name="value">The text to encrypt.</param>
        /// <param name="entropy">The entropy.</param>
        /// <returns>System.String.</returns>
        public static string Encrypt(this string value, byte[] entropy)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(value), entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Decrypts the text using DPAPI.
        /// </summary>
        /// <param name="value">The text to decrypt.</param>
        /// <param name="entropy">The entropy.</param>
        /// <returns>System.String.</returns>
        public static string Decrypt(this string value, byte[] entropy)
        {
            byte[] decryptedValue = ProtectedData.Unprotect(Convert.FromBase64String(value), entropy, DataProtectionScope.LocalMachine);
            
            return Encoding.Unicode.GetString(decryptedValue);
        }
    }
}
