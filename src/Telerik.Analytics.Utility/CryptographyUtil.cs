using System;
using System.Security.Cryptography;
using System.Text;
using Telerik.Analytics.Interfaces;

namespace Telerik.Analytics.Utility
{
    internal class CryptographyUtil : ICryptographyUtil
    {
        // HMAC-SHA256 of the message keyed by the secret, in base64
        public string CreateSignature(string secret, byte[] message)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(message));
            }
        }

        // SHA-1 of the string in hex: stable across runs
        public string CreateHash(string s)
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
