/*
 * Resolves an app's secret as bytes from AppSecretOptions, returning null when the app id is blank
 * or no secret is configured for it.
 */
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Ixtetor.Vcp.DependencyInjection;

namespace EvreVex.Vcp.Security.AppSecrets
{
    [Dependency(TryRegister = true)]
    public class DefaultAppSecretResolver : IAppSecretResolver, ITransientDependency
    {
        protected AppSecretOptions Options { get; }

        public DefaultAppSecretResolver(IOptionsMonitor<AppSecretOptions> options)
        {
            // Options are captured once per instance; because the resolver is transient, each new
            // instance reads the current configuration.
            Options = options.CurrentValue;
        }

        public virtual async Task<byte[]> ResolveAsync(string appId)
        {
            await Task.CompletedTask;
            // Guarding blank ids keeps a null key away from the dictionary lookup inside
            // TryGetValue.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            if (Options.TryGetValue(appId, out var secret))
            {
                // These bytes become the HMAC key in SignatureHelper.Calculate.
                return Encoding.ASCII.GetBytes(secret);
            }

            return null;
        }
    }
}
