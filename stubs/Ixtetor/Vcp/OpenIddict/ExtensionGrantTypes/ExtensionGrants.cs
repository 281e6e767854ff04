// Stand-in for the Ixtetor.Vcp framework's OpenIddict extension grants, which no registry serves.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;

namespace Ixtetor.Vcp.OpenIddict.ExtensionGrantTypes;

public interface ITokenExtensionGrant
{
    string Name { get; }

    Task<IActionResult> HandleAsync(ExtensionGrantContext context);
}

public class ExtensionGrantContext(HttpContext httpContext, OpenIddictRequest request)
{
    public HttpContext HttpContext { get; } = httpContext;
    public OpenIddictRequest Request { get; } = request;
}

public class VcpOpenIddictExtensionGrantsOptions
{
    /// <summary>The grants by grant type.</summary>
    public Dictionary<string, ITokenExtensionGrant> Grants { get; } = new();
}
