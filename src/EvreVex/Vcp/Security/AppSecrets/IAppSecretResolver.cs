/*
 * Looks up the secret bytes that belong to an app id.
 */
using System.Threading.Tasks;

namespace EvreVex.Vcp.Security.AppSecrets;

public interface IAppSecretResolver
{
    Task<byte[]> ResolveAsync(string appId);
}
