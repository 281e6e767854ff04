// Stand-in for the Ixtetor.Vcp framework's OpenIddict ASP.NET Core module, which no registry serves: it hands on
// to ASP.NET Core Identity and OpenIddict with their EF Core stores, and passes each token request to the
// extension grant of its grant type.
using System.Security.Claims;
using Ixtetor.Vcp.Identity;
using Ixtetor.Vcp.Modularity;
using Ixtetor.Vcp.OpenIddict.ExtensionGrantTypes;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;
using IdentityUser = Ixtetor.Vcp.Identity.IdentityUser;

namespace Ixtetor.Vcp.OpenIddict;

public static class OpenIddictSecurityLogIdentityConsts
{
    public const string OpenIddict = "OpenIddict";
}

public static class OpenIddictSecurityLogActionConsts
{
    public const string LoginSucceeded = "LoginSucceeded";
    public const string LoginLockedout = "LoginLockedout";
}

/// <summary>Sends every claim of the principal to the access token, the security stamp left out.</summary>
public class VcpOpenIddictClaimsPrincipalManager(IOptions<IdentityOptions> identityOptions)
{
    public virtual Task HandleAsync(OpenIddictRequest request, ClaimsPrincipal principal)
    {
        var securityStampClaimType = identityOptions.Value.ClaimsIdentity.SecurityStampClaimType;
        principal.SetDestinations(claim => claim.Type == securityStampClaimType ? [] : [Destinations.AccessToken]);
        return Task.CompletedTask;
    }
}

public class VcpOpenIddictAspNetCoreModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddIdentityCore<IdentityUser>(options =>
            {
                options.ClaimsIdentity.UserIdClaimType = Claims.Subject;
                options.ClaimsIdentity.UserNameClaimType = Claims.Name;
                options.ClaimsIdentity.RoleClaimType = Claims.Role;
            })
            .AddUserManager<IdentityUserManager>()
            .AddSignInManager()
            .AddDefaultTokenProviders()
            .AddEntityFrameworkStores<VcpIdentityDbContext>();
        services.AddScoped<IOptions<IdentityOptions>, IdentityOptionsManager>();
        services.TryAddTransient<IdentitySecurityLogManager>();
        services.TryAddTransient<VcpOpenIddictClaimsPrincipalManager>();

        services.AddOpenIddict()
            .AddCore(options => options.UseEntityFrameworkCore().UseDbContext<VcpIdentityDbContext>())
            .AddServer(options =>
            {
                options.SetTokenEndpointUris("connect/token")
                    .AddEphemeralEncryptionKey()
                    .AddEphemeralSigningKey()
                    .DisableAccessTokenEncryption();
                // HTTP is allowed so that the host runs on a local address without a certificate.
                options.UseAspNetCore()
                    .EnableTokenEndpointPassthrough()
                    .DisableTransportSecurityRequirement();
                services.ExecutePreConfiguredActions(options);
            });
    }
}

public static class VcpOpenIddictEndpointRouteBuilderExtensions
{
    public static IEndpointConventionBuilder MapTokenEndpoint(this IEndpointRouteBuilder endpoints) =>
        endpoints.MapPost("connect/token", HandleTokenRequestAsync);

    private static async Task HandleTokenRequestAsync(HttpContext http)
    {
        var request = http.GetOpenIddictServerRequest() ?? throw new InvalidOperationException("The OpenIddict server request cannot be retrieved.");
        var grants = http.RequestServices.GetRequiredService<IOptions<VcpOpenIddictExtensionGrantsOptions>>().Value.Grants;

        var result = grants.TryGetValue(request.GrantType ?? "", out var grant)
            ? await grant.HandleAsync(new ExtensionGrantContext(http, request))
            : new ForbidResult(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, new AuthenticationProperties(new Dictionary<string, string>
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.UnsupportedGrantType
            }));

        await result.ExecuteResultAsync(new ActionContext { HttpContext = http });
    }
}
