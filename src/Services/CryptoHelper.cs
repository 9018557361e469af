using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talnomex.Dashboard.Backend.Services
{
    public static class CryptoHelper
    {
        /// <summary>
        /// Changing the key or IV leaves existing "ENC:" values undecryptable, and Decrypt then
        /// returns them unchanged. The IV is fixed, so equal plaintexts give equal ciphertexts.
        /// </summary>
        private static readonly byte[] MasterKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_MASTER_KEY!");
        private static readonly byte[] MasterIV = Encoding.UTF8.GetBytes("REPLACE_16B_IV!!");
        private const string EncPrefix = "ENC:";

        public static string Encrypt(string? plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            // Already-prefixed input is returned as is, so encrypting twice does not
            // double-encrypt.
            if (plainText.StartsWith(EncPrefix))
            {
                return plainText;
            }
            try
            {
                using var aes = Aes.Create();
                aes.Key = MasterKey;
                aes.IV = MasterIV;

                using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using var msEncrypt = new MemoryStream();
                // The writer and crypto stream must be disposed before ToArray so that the final
                // padded block is flushed.
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }

                var base64 = Convert.ToBase64String(msEncrypt.ToArray());
                return EncPrefix + base64;
            }
            catch {
                return plainText;
            }
        }

        public static string Decrypt(string? cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            // Values without the prefix are treated as plaintext.
            if (!cipherText.StartsWith(EncPrefix))
            {
                return cipherText;
            }
            try
            {
                var base64 = cipherText.Substring(EncPrefix.Length);
                var cipherBytes = Convert.FromBase64String(base64);

                using var aes = Aes.Create();
                aes.Key = MasterKey;
                aes.IV = MasterIV;

                using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using var msDecrypt = new MemoryStream(cipherBytes);
                using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
                using var srDecrypt = new StreamReader(csDecrypt);
                return srDecrypt.ReadToEnd();
            }
            catch {
                return cipherText;
            }
        }
    }
}
