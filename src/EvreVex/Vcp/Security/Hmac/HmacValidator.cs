/*
 * Checks an HMAC-signed request: it parses the header, rejects timestamps outside the allowed
 * drift, resolves the app's secret, recomputes the signature over the request and compares it with
 * the one sent. A matching signature is accepted once, because the static UsedSignatures map is
 * shared by every instance and a repeat inside its window is refused. The result is Null for an
 * unparsable header, Failed with a message for each rejection, or Succeed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Ixtetor.Vcp.DependencyInjection;
using EvreVex.Vcp.Security.AppSecrets;

namespace EvreVex.Vcp.Security.Hmac
{
    public class HmacValidator : IHmacValidator, ITransientDependency
    {
        // Signatures already accepted, each kept until its timestamp leaves the allowed drift.
        private static readonly ConcurrentDictionary<string, DateTimeOffset> UsedSignatures = new();

        protected HmacOptions Options { get; }
        protected IAppSecretResolver AppSecretResolver { get; }

        public HmacValidator(
            IAppSecretResolver appSecretResolver,
            IOptionsMonitor<HmacOptions> options)
        {
            // Options are captured at construction; with a transient lifetime, each instance reads
            // the current values.
            Options = options.CurrentValue;
            AppSecretResolver = appSecretResolver;
        }

        public async Task<HmacValidationResult> ValidateAsync(string headerContent, string bodyRaw, string method,
            string path, string queryString)
        {
            // An unparsable header yields Null rather than Failed, so a missing or malformed value
            // stays distinct from a bad signature.
            var header = HmacParameters.Parse(headerContent);
            if (header == null)
            {
                return HmacValidationResult.Null;
            }

            // The timestamp is in Unix milliseconds. With the default 5-minute drift and now at
            // 10:00 UTC, a timestamp at 09:56 passes, while 09:54 or 10:06 fails.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(header.Timestamp);
            if (dt > DateTime.UtcNow.Add(Options.AllowedDateDrift) ||
                dt < DateTime.UtcNow.Subtract(Options.AllowedDateDrift))
            {
                return HmacValidationResult.Failed("Date is drifted more than allowed, adjust your time settings.");
            }

            var userSecret = await AppSecretResolver.ResolveAsync(header.AppId);
            if (userSecret == null)
            {
                return HmacValidationResult.Failed("Invalid id");
            }
            // A request passes if it was signed over either the path as given or that path
            // prefixed with /auth; for path /token, the candidates are /token and /auth/token.
            var paths = new[]
            {
                path,"/auth"+path
            };
            foreach (var item in paths)
            {
                var message = SignatureHelper.Generate(header.Timestamp, bodyRaw, method, item, queryString);
                // FixedTimeEquals compares the two base64 strings without stopping at the first
                // differing byte, and arrays of different lengths simply compare unequal.
                if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(SignatureHelper.Calculate(userSecret, message)),
                        Encoding.UTF8.GetBytes(header.Signature)))
                {
                    // Pruning happens only on a matching signature, just before the new entry is
                    // added.
                    foreach (var expired in UsedSignatures.Where(x => x.Value < DateTimeOffset.UtcNow))
                    {
                        UsedSignatures.TryRemove(expired);
                    }

                    // Each entry expires at timestamp plus drift, the point at which the same
                    // timestamp would fail the drift check anyway. TryAdd fails when the signature
                    // is already present, which rejects a replay inside that window.
                    return UsedSignatures.TryAdd(header.Signature, dt.Add(Options.AllowedDateDrift))
                        ? HmacValidationResult.Succeed()
                        : HmacValidationResult.Failed("Signature already used");
                }
            }


            return HmacValidationResult.Failed("Invalid signature");
        }
    }
}
