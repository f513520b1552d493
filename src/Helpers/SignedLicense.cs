using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Licence keys signed by the vendor: "PXS-yyyyMMdd-PLAN-SIGNATURE", where SIGNATURE is the hex
    /// ECDSA P-256/SHA-256 signature over "HWID|yyyyMMdd|PLAN". Only the public key ships with the
    /// program, so a key can be checked here but not made.
    /// </summary>
    public static class SignedLicense
    {
        private const string Prefix = "PXS";
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvX/ASpKAFoQdegFN1xe1QvABKHrggu/u54Oprr+4bOiZizVQs6NFj5cq+IDkP9K7F2XbVqktwObyhozL8TGuoA==";

        /// <summary>True when the key has the signed layout; it says nothing about the signature.</summary>
        public static bool IsSignedKey(string key)
        {
            return TryParse(key, out _, out _, out _);
        }

        /// <summary>
        /// True when the signature is the vendor's over this hardware id, expiry and plan, and the
        /// expiry (UTC) has not passed.
        /// </summary>
        public static bool TryValidate(string key, string hardwareId, out DateTime expiry, out string plan)
        {
            expiry = DateTime.MinValue;
            plan = string.Empty;
            if (string.IsNullOrWhiteSpace(hardwareId) || !TryParse(key, out string date, out string rawPlan, out byte[] signature))
                return false;

            expiry = DateTime.SpecifyKind(DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture), DateTimeKind.Utc);
            plan = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(rawPlan.ToLowerInvariant());

            byte[] message = Encoding.UTF8.GetBytes(hardwareId.Trim().ToUpperInvariant() + "|" + date + "|" + rawPlan);
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
                if (!ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256))
                    return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
            return expiry > DateTime.UtcNow;
        }

        private static bool TryParse(string key, out string date, out string plan, out byte[] signature)
        {
            date = plan = null;
            signature = null;
            if (string.IsNullOrWhiteSpace(key)) return false;

            string[] parts = key.Trim().ToUpperInvariant().Split('-');
            if (parts.Length != 4 || parts[0] != Prefix) return false;
            if (!DateTime.TryParseExact(parts[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return false;
            if (parts[2].Length == 0 || !IsAlphanumeric(parts[2])) return false;
            if (parts[3].Length != 128) return false;
            try
            {
                signature = Convert.FromHexString(parts[3]);
            }
            catch (FormatException)
            {
                return false;
            }
            date = parts[1];
            plan = parts[2];
            return true;
        }

        private static bool IsAlphanumeric(string s)
        {
            foreach (char c in s)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
            }
            return true;
        }
    }
}
