/*
 * Encrypts and decrypts UTF-8 strings as Base64 text using AES. The key and IV are both derived
 * from the password bytes by Rfc2898DeriveBytes with a fixed salt and 1000 iterations, so the same
 * password always rebuilds the same key and IV. Null or empty input returns an empty string in
 * both directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FennoNo.SmartJobManager.Library
{
    public static class AesCryptoExtensions
    {
        public static string EncryptAes(this string textToEncrypt, byte[] encryptionPassword)
        {
            if (string.IsNullOrEmpty(textToEncrypt))
            {
                return String.Empty;
            }

            var algorithm = GetAlgorithm(encryptionPassword);
            using (var encryptTransf = algorithm.CreateEncryptor(algorithm.Key, algorithm.IV))
            {
                return Convert.ToBase64String(
                    InMemoryCrypt(Encoding.UTF8.GetBytes(textToEncrypt), encryptTransf));
            }
        }

        public static string DecryptAes(this string encryptedText, byte[] encryptionPassword)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return String.Empty;
            }

            var algorithm = GetAlgorithm(encryptionPassword);
            using (var decryptTransf = algorithm.CreateDecryptor(algorithm.Key, algorithm.IV))
            {
                var cipherText = Convert.FromBase64String(encryptedText);
                return Encoding.UTF8.GetString(InMemoryCrypt(cipherText, decryptTransf));
            }
        }

        /// <summary>
        /// Disposing the CryptoStream writes out the final padded block. That is why the buffer is
        /// only read after the inner using ends.
        /// </summary>
        private static byte[] InMemoryCrypt(byte[] data, ICryptoTransform transform)
        {
            using (var memory = new MemoryStream())
            {
                using (Stream stream = new CryptoStream(memory, transform, CryptoStreamMode.Write))
                {
                    stream.Write(data, 0, data.Length);
                }

                return memory.ToArray();
            }
        }

        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        private static SymmetricAlgorithm GetAlgorithm(byte[] encryptionPassword)
        {
            var passwordBytes = new Rfc2898DeriveBytes(encryptionPassword, Salt, 1000);
            var algorithm = new AesManaged();

            // The key takes the first 32 derived bytes and the IV the next 16. Changing this order
            // would produce a different key and IV and make existing ciphertext unreadable.
            algorithm.Key = passwordBytes.GetBytes(32);
            algorithm.IV = passwordBytes.GetBytes(16);
            return algorithm;
        }
    }
}
