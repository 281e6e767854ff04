/*
 * Checks an HMAC header against the request's body, method, path and query.
 */
using System.Threading.Tasks;

namespace EvreVex.Vcp.Security.Hmac;

public interface IHmacValidator
{
    Task<HmacValidationResult> ValidateAsync(string headerContent, string bodyRaw, string method, string path, string queryString);
}
