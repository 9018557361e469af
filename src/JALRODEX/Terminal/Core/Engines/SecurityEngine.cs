using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Services;

namespace JALRODEX.Terminal.Core.Engines
{
    /// <summary>
    /// Secrets, support passwords and request checks of the terminal: stored secrets go through the
    /// backend's CryptoHelper, stored support values are checked the way the backend's
    /// SupportDailyPasswordService checks them, and the rolling daily PIN is keyed by a secret that
    /// only this process holds.
    /// </summary>
    public static class SecurityEngine
    {
        private static readonly byte[] RollingPinKey = RandomNumberGenerator.GetBytes(32);

        public static string EncryptSecret(string plainText) => CryptoHelper.Encrypt(plainText);

        public static string DecryptSecret(string cipherText) => CryptoHelper.Decrypt(cipherText);

        /// <summary>South African time: UTC+2, no daylight saving.</summary>
        public static DateTime GetSastNow() => DateTime.UtcNow.AddHours(2);

        /// <summary>Lower-case SHA-256 hex of "password:yyyy-MM-dd"; an encrypted password is decrypted first.</summary>
        public static string ComputeSaltedSupportSha256(string? dailyPassword, string dateStr)
        {
            if (string.IsNullOrWhiteSpace(dailyPassword)) return string.Empty;
            return Sha256Hex(CryptoHelper.Decrypt(dailyPassword.Trim()).Trim() + ":" + dateStr);
        }

        /// <summary>
        /// A PBKDF2 hash, a plain or date-salted SHA-256 hex, or an encrypted or plain password,
        /// in that order.
        /// </summary>
        public static bool VerifyStoredSupportValue(string input, string storedValue, string dateStr)
        {
            if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(storedValue)) return false;
            var clean = input.Trim();
            var stored = storedValue.Trim();

            if (PasswordHasherService.IsHashed(stored))
                return PasswordHasherService.VerifyPassword(clean, stored, out _);

            if (stored.Length == 64 && stored.All(Uri.IsHexDigit))
            {
                var lower = stored.ToLowerInvariant();
                if (FixedTimeEquals(Sha256Hex(clean), lower) || FixedTimeEquals(Sha256Hex(clean + ":" + dateStr), lower))
                    return true;
            }

            var decrypted = CryptoHelper.Decrypt(stored);
            return !string.IsNullOrWhiteSpace(decrypted) && FixedTimeEquals(clean, decrypted.Trim());
        }

        /// <summary>Six digits for the SAST day of <paramref name="at"/>, from a key made fresh in each process.</summary>
        public static string GenerateRollingDailyPin(DateTime at)
        {
            var day = at.ToUniversalTime().AddHours(2).ToString("yyyy-MM-dd");
            var mac = HMACSHA256.HashData(RollingPinKey, Encoding.UTF8.GetBytes(day));
            return (BitConverter.ToUInt32(mac, 0) % 1_000_000).ToString("D6");
        }

        /// <summary>
        /// Accepts the rolling daily PIN of <paramref name="now"/>. Only this process can issue it,
        /// so it is accepted the same way in every environment.
        /// </summary>
        public static bool ValidateSupportPinFallback(string input, DateTime now, bool isDevelopment)
        {
            return !string.IsNullOrWhiteSpace(input) && FixedTimeEquals(input.Trim(), GenerateRollingDailyPin(now));
        }

        public static bool VerifyWorkEmailSupportPassword(string input, string? passwordHash, string? legacyPassword)
        {
            return PasswordHasherService.VerifyUserPassword(input, passwordHash, legacyPassword, out _);
        }

        /// <summary>True when a key is configured and the X-Site-Api-Key header carries it.</summary>
        public static bool HasValidSiteApiKey(HttpContext context, string? configuredKey)
        {
            if (string.IsNullOrWhiteSpace(configuredKey)) return false;
            var sent = context.Request.Headers["X-Site-Api-Key"].FirstOrDefault();
            return !string.IsNullOrWhiteSpace(sent) && FixedTimeEquals(sent.Trim(), configuredKey.Trim());
        }

        /// <summary>Loopback, or an IPv4 private range (10/8, 172.16/12, 192.168/16), or an IPv6 link/site-local address.</summary>
        public static bool IsLoopbackOrPrivateLanRequest(HttpContext context)
        {
            var ip = context.Connection.RemoteIpAddress;
            if (ip == null) return false;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal;
            var b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        private static string Sha256Hex(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        private static bool FixedTimeEquals(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }
}
