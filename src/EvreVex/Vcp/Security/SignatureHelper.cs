/*
 * Builds the canonical string a request is signed over and computes its HMAC-SHA256 signature as
 * base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvreVex.Vcp.Security
{
    public static class SignatureHelper
    {
        public static string Generate(long requestTimestamp, string bodyRaw, string method, string path,
            string query)
        {
            // Fields are joined by newlines in a fixed order, the query's leading '?' is dropped
            // and the whole string is lowercased, so casing in the method, path, query or body
            // does not change the signature. Example: 1000, "{}", "GET", "/api/x", "?A=1" gives
            // "1000\n{}\nget\n/api/x\na=1", and a null query leaves the last field empty.
            return $"{requestTimestamp}\n{bodyRaw}\n{method}\n{path}\n{query?.TrimStart('?')}".ToLower();
        }

        public static string Calculate(byte[] secret, string message)
        {
            if (secret == null)
            {
                throw new ArgumentNullException(nameof(secret));
            }

            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // HMAC-SHA256 keyed with the secret over the UTF-8 bytes of the message; the 32-byte
            // hash always encodes to 44 base64 characters.
            using (var hmac = new HMACSHA256())
            {
                hmac.Key = secret;
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
            }
        }
    }
}
