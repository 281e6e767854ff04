/*
 * Handles a custom OpenIddict token grant that signs a user in by phone number with either a
 * one-time code or a password. HandleAsync takes its collaborators from the request's service
 * provider, validates the request parameters, looks the user up by confirmed phone number, checks
 * sign-in permission and lockout, then verifies the password or the code. A failed credential
 * check bumps the user's failed-access count and a success resets it, so both login paths share
 * one lockout counter. On success it builds a claims principal, attaches the requested scopes and
 * the resources GetResourcesAsync derives from them, assigns claim destinations, writes a security
 * log entry and hands the principal to OpenIddict to issue tokens.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using Ixtetor.Vcp.DependencyInjection;
using Ixtetor.Vcp.Identity;
using Ixtetor.Vcp.OpenIddict;
using Ixtetor.Vcp.OpenIddict.ExtensionGrantTypes;
using EvreVex.Vcp.PhoneNumberLogin.Identity;
using EvreVex.Vcp.PhoneNumberLogin.Localization;
using IdentityUser = Ixtetor.Vcp.Identity.IdentityUser;
using SignInResult = Microsoft.AspNetCore.Mvc.SignInResult;

namespace EvreVex.Vcp.PhoneNumberLogin
{
    public class PhoneNumberLoginTokenExtensionGrant : ITokenExtensionGrant, ITransientDependency
    {
        /// <summary>
        /// Grant type value a client sends in the token request to have it routed to this handler.
        /// </summary>
        public string Name => "PhoneNumberLogin_credentials";

        public virtual async Task<IActionResult> HandleAsync(ExtensionGrantContext context)
        {
            // Services come from the per-request scope, not the constructor, so the managers share
            // the lifetime of the current request.
            var optionsAccessor = context.HttpContext.RequestServices.GetRequiredService<IOptions<IdentityOptions>>();
            var identityUserManager = context.HttpContext.RequestServices.GetRequiredService<IdentityUserManager>();
            var signInManager = context.HttpContext.RequestServices.GetRequiredService<SignInManager<IdentityUser>>();
            var scopeManager = context.HttpContext.RequestServices.GetRequiredService<IOpenIddictScopeManager>();
            var openIddictClaimDestinationsManager =
                context.HttpContext.RequestServices.GetRequiredService<VcpOpenIddictClaimsPrincipalManager>();
            var identitySecurityLogManager =
                context.HttpContext.RequestServices.GetRequiredService<IdentitySecurityLogManager>();

            var localizer =
                context.HttpContext.RequestServices.GetRequiredService<
                    IStringLocalizer<PhoneNumberLoginResource>>();
            var uniquePhoneNumberIdentityUserRepository = context.HttpContext.RequestServices
                .GetRequiredService<IUniquePhoneNumberIdentityUserRepository>();
            await optionsAccessor.SetAsync();

            var phoneNumber = context.Request.GetParameter("phone_number")?.ToString();
            var code = context.Request.GetParameter("code").ToString();
            var password = context.Request.GetParameter("password").ToString();


            // A missing or blank phone number is rejected as invalid_request before any user
            // lookup.
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return new ForbidResult(
                    authenticationSchemes: new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme },
                    properties: new AuthenticationProperties(new Dictionary<string, string>
                    {
                        [".error"] = OpenIddictConstants.Errors.InvalidRequest,
                        [".error_description"] = localizer["EvreVex.Vcp.PhoneNumberLogin:6012"]
                    }));
            }

            // At least one credential must be sent; when both a code and a password are present,
            // the password branch below is the one that runs.
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrEmpty(password))
            {
                return new ForbidResult(
                    authenticationSchemes: new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme },
                    properties: new AuthenticationProperties(new Dictionary<string, string>
                    {
                        [".error"] = OpenIddictConstants.Errors.InvalidRequest,
                        [".error_description"] = localizer["EvreVex.Vcp.PhoneNumberLogin:6011"]
                    }));
            }

            // Only a user whose phone number is confirmed is looked up by this number.
            var user =
                await uniquePhoneNumberIdentityUserRepository.GetByConfirmedPhoneNumberAsync(phoneNumber, true);

            // Sign-in permission is checked before lockout, and the flag is kept so the error
            // description can tell the two cases apart: not allowed selects key 6015, locked out
            // selects 6016.
            var notAllowed = !await signInManager.CanSignInAsync(user);
            if (notAllowed || await identityUserManager.IsLockedOutAsync(user))
            {
                return new ForbidResult(
                    authenticationSchemes: new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme },
                    properties: new AuthenticationProperties(new Dictionary<string, string>
                    {
                        [".error"] = OpenIddictConstants.Errors.InvalidGrant,
                        [".error_description"] = localizer[notAllowed ? "EvreVex.Vcp.PhoneNumberLogin:6015" : "EvreVex.Vcp.PhoneNumberLogin:6016"]
                    }));
            }

            // A blank password means code login. The code is checked as a phone token for the
            // LoginByPhoneNumber purpose, so it only verifies if it was generated with that same
            // provider and purpose.
            if (string.IsNullOrWhiteSpace(password))
            {
                if (!await identityUserManager.VerifyUserTokenAsync(user, TokenOptions.DefaultPhoneProvider,
                    "LoginByPhoneNumber",
                    code))
                {
                    // Counting the failure feeds identity lockout, which the lockout check above
                    // then enforces on later attempts.
                    await identityUserManager.AccessFailedAsync(user);
                    return new ForbidResult(
                        authenticationSchemes: new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme },
                        properties: new AuthenticationProperties(new Dictionary<string, string>
                        {
                            [".error"] = OpenIddictConstants.Errors.InvalidGrant,
                            [".error_description"] = localizer["EvreVex.Vcp.PhoneNumberLogin:6010"]
                        }));
                }
            }
            else
            {
                // The password path counts failures the same way as the code path, so wrong codes
                // and wrong passwords add to the same counter.
                if (!await identityUserManager.CheckPasswordAsync(user, password))
                {
                    await identityUserManager.AccessFailedAsync(user);
                    return new ForbidResult(
                        authenticationSchemes: new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme },
                        properties: new AuthenticationProperties(new Dictionary<string, string>
                        {
                            [".error"] = OpenIddictConstants.Errors.InvalidGrant,
                            [".error_description"] = localizer["EvreVex.Vcp.PhoneNumberLogin:6012"]
                        }));
                }
            }

            // Reached only after a credential matched; clears earlier failures so they do not
            // carry over toward a later lockout.
            await identityUserManager.ResetAccessFailedCountAsync(user);

            var principal = await signInManager.CreateUserPrincipalAsync(user);

            // Scopes are copied straight from the request, and resources are whatever the scope
            // manager links to those same scopes.
            principal.SetScopes(context.Request.GetScopes());
            principal.SetResources(await GetResourcesAsync(context.Request.GetScopes(), scopeManager));

            // Runs after scopes and resources are set, so it works on the finished principal.
            await openIddictClaimDestinationsManager.HandleAsync(context.Request, principal);

            // Records the successful login with the user name and the requesting client id.
            await identitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
            {
                Identity = OpenIddictSecurityLogIdentityConsts.OpenIddict,
                Action = OpenIddictSecurityLogActionConsts.LoginSucceeded,
                UserName = user.UserName,
                ClientId = context.Request.ClientId
            });

            // A SignInResult under the OpenIddict server scheme lets OpenIddict turn the principal
            // into the token response.
            return new SignInResult(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, principal);
        }

        /// <summary>
        /// Returns an empty list without querying the scope manager when no scopes were requested;
        /// otherwise it collects every resource the manager streams for those scopes, in the order
        /// they arrive.
        /// </summary>
        protected virtual async Task<IEnumerable<string>> GetResourcesAsync(ImmutableArray<string> scopes,
            IOpenIddictScopeManager scopeManager)
        {
            var resources = new List<string>();
            if (!scopes.Any())
            {
                return resources;
            }

            await foreach (var item in scopeManager.ListResourcesAsync(scopes))
            {
                resources.Add(item);
            }

            return resources;
        }
    }
}
