/*
 * Runs while a token response is applied. An error description that matches a resource key is
 * replaced with its localized text and a localized error URI. The OTP reference id and reason are
 * then copied from the transaction's authentication properties into the response.
 */
using System.Threading.Tasks;
using EvreVex.Vcp.PhoneNumberLogin;
using EvreVex.Vcp.PhoneNumberLogin.Localization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Localization;
using OpenIddict.Abstractions;

namespace OpenIddict.Server;

public class PhoneNumberLoginOpenIddictServerHandler : IOpenIddictServerHandler<OpenIddictServerEvents.ApplyTokenResponseContext>
{
    private readonly IStringLocalizer<PhoneNumberLoginResource> localizer;

    public PhoneNumberLoginOpenIddictServerHandler(
        IStringLocalizer<PhoneNumberLoginResource> localizer
    )
    {
        this.localizer = localizer;
    }

    public ValueTask HandleAsync(OpenIddictServerEvents.ApplyTokenResponseContext context)
    {
        if (!string.IsNullOrEmpty(context.Response.ErrorDescription))
        {
            var errorCode = context.Response.ErrorDescription;
            var localizedErrorDescription = localizer[errorCode];

            // A description with no matching resource entry is left as it is, and no error URI is
            // set.
            if (!localizedErrorDescription.ResourceNotFound)
            {
                context.Response.ErrorDescription = localizedErrorDescription;
                // The ErrorUri resource is a format string, filled with the error code after its
                // prefix is removed.
                context.Response.ErrorUri = localizer["ErrorUri", PhoneNumberLoginErrorCodes.RemovePrefix(errorCode)];
            }
        }

        //Pass in otp_refid and otp_reason to response
        var properties = context.Transaction.GetProperty<AuthenticationProperties>(typeof(AuthenticationProperties).FullName);
        // When no properties are stored, both fields are set to null.
        context.Response["otp_refid"] = properties?.GetString(".otp_refid");
        context.Response["otp_reason"] = properties?.GetString(".otp_reason");

        return default;
    }

    /// <summary>
    /// Registered as a singleton, so one handler instance and its localizer serve every request.
    /// </summary>
    public static OpenIddictServerHandlerDescriptor Descriptor { get; }
        = OpenIddictServerHandlerDescriptor.CreateBuilder<OpenIddictServerEvents.ApplyTokenResponseContext>()
            .UseSingletonHandler<PhoneNumberLoginOpenIddictServerHandler>()
            .SetOrder(OpenIddictServerHandlers.PrepareAccessTokenPrincipal.Descriptor.Order - 1)
            .SetType(OpenIddictServerHandlerType.Custom)
            .Build();
}
