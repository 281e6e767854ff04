/*
 * Holds per-app secrets keyed by app id, with an optional fallback secret, and looks one up for a
 * given app.
 */
using System.Collections.Generic;

namespace EvreVex.Vcp.Security.AppSecrets
{
    public class AppSecretOptions
    {
        /// <summary>
        /// Lookup order: a null Apps gives false; a listed app gives its own secret; an unlisted
        /// app gets DefaultSecret only when UseDefault is set. The result is true only for a
        /// non-null secret, so an app mapped to null, or a fallback with no DefaultSecret, reports
        /// false.
        /// </summary>
        public bool TryGetValue(string appId, out string secret)
        {
            secret = null;
            if (Apps == null)
            {
                return false;
            }

            if (!Apps.TryGetValue(appId, out secret) && UseDefault)
            {
                secret = DefaultSecret;
            }

            return secret != null;
        }

        public bool UseDefault { get; set; }
        public string DefaultSecret { get; set; }
        public Dictionary<string, string> Apps { get; set; } = new Dictionary<string, string>();
    }
}
