/*
 * Encrypts strings with AES under one process-wide key and IV, and marks each result with the ENC:
 * prefix so that Decrypt can tell encrypted values from plain ones. In both directions, null or
 * empty input gives an empty string, and any failure hands the input back unchanged. Encrypt
 * leaves prefixed text alone, and Decrypt leaves unprefixed text alone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talnomex.Dashboard.Backend.Services
{
    public static class CryptoHelper
    {
        /// <summary>
        /// Loaded once, when the class is first used, and shared by every call; if the key changes,
        /// values encrypted earlier no longer decrypt, and Decrypt returns them as they are.
        /// </summary>
        private static readonly byte[] MasterKey = LoadMasterKey();
        /// <summary>
        /// The same 16-byte IV serves every call, so equal plaintexts always encrypt to the same
        /// ENC: string.
        /// </summary>
        private static readonly byte[] MasterIV = Encoding.UTF8.GetBytes("REPLACE_16B_IV!!");
        private const string EncPrefix = "ENC:";

        // The key is the UTF-8 bytes of TALNOMEX_MASTER_KEY (16, 24 or 32 bytes) when it is set;
        // otherwise 32 random bytes kept in App_Data/master.key, made on first use, so stored values
        // stay readable after a restart. If that file cannot be read or written, the key lives
        // only in memory.
        private static byte[] LoadMasterKey()
        {
            var configured = Environment.GetEnvironmentVariable("TALNOMEX_MASTER_KEY");
            // A value of only whitespace counts as unset.
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return Encoding.UTF8.GetBytes(configured);
            }
            try
            {
                var keyPath = Path.Combine(AppContext.BaseDirectory, "App_Data", "master.key");
                if (File.Exists(keyPath))
                {
                    return Convert.FromBase64String(File.ReadAllText(keyPath).Trim());
                }
                Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
                var generated = RandomNumberGenerator.GetBytes(32);
                File.WriteAllText(keyPath, Convert.ToBase64String(generated));
                return generated;
            }
            catch
            {
                // Any I/O or Base64 failure above ends here, and this fresh key is not saved.
                return RandomNumberGenerator.GetBytes(32);
            }
        }

        public static string Encrypt(string? plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            // Text that already has the prefix is taken as encrypted, so encrypting twice gives
            // the same result as encrypting once.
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
                // Leaving this block closes the writer and the crypto stream, which writes the
                // final padded block into msEncrypt before ToArray reads it.
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }

                var base64 = Convert.ToBase64String(msEncrypt.ToArray());
                return EncPrefix + base64;
            }
            catch {
                // On failure, such as a key length AES rejects, the text comes back without the
                // prefix.
                return plainText;
            }
        }

        public static string Decrypt(string? cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            // Values without the prefix are taken as stored in plain form.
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
                // StreamReader and StreamWriter both default to UTF-8, so the text comes back as
                // it was written.
                return srDecrypt.ReadToEnd();
            }
            catch {
                // Bad Base64, a wrong key or bad padding all return the input with its prefix
                // still on.
                return cipherText;
            }
        }
    }
}
