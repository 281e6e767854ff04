/*
 * Carries the parts of an HMAC authorization value and builds them either from a colon-separated
 * header string or from a dictionary of named values.
 */
using System.Collections.Generic;

namespace EvreVex.Vcp.Security.Hmac
{
    public class HmacParameters
    {
        public string Scheme { get; set; }
        public string AppId { get; set; }
        public long Timestamp { get; set; }
        public string Nonce { get; set; }
        public string Signature { get; set; }
        public string PayloadHash { get; set; }

        public override string ToString()
        {
            return $"{Scheme} {Parameter}";
        }

        public string Parameter => $"{AppId}:{Timestamp}:{Nonce}:{Signature}:{PayloadHash}";

        /// <summary>
        /// Expects exactly four colon-separated parts in the order app id, signature, timestamp,
        /// nonce, for example "app1:c2ln:1000:n1". Any other part count, a non-numeric timestamp or
        /// a null input gives null, and Scheme and PayloadHash stay unset.
        /// </summary>
        public static HmacParameters Parse(string headerContent)
        {
            if (headerContent == null)
            {
                return null;
            }

            var split = headerContent.Split(':');
            if (split.Length != 4 || !long.TryParse(split[2], out var timestamp))
            {
                return null;
            }

            return new HmacParameters {AppId = split[0], Signature = split[1], Timestamp = timestamp, Nonce = split[3]};
        }

        /// <summary>
        /// Unlike the string overload this one never returns null: a missing key throws from the
        /// standard dictionary indexer, and a non-numeric timestamp throws from long.Parse.
        /// </summary>
        public static HmacParameters Parse(IDictionary<string, string> authVal)
        {
            return new HmacParameters
            {
                Scheme = authVal["scheme"],
                AppId = authVal["appId"],
                Timestamp = long.Parse(authVal["timestamp"]),
                Nonce = authVal["nonce"],
                Signature = authVal["signature"],
                PayloadHash = authVal["payloadHash"]
            };
        }
    }
}
