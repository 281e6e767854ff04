/*
 * Server builder extensions that enable the PIN-code and phone-number-login custom grant types.
 * Only the PIN-code flow also attaches the token-response handler that localizes errors and adds
 * OTP fields.
 */
using OpenIddict.Server;
using Microsoft.Extensions.Localization;
using EvreVex.Vcp.PhoneNumberLogin;
using EvreVex.Vcp.PhoneNumberLogin.Localization;
using Microsoft.AspNetCore.Authentication;

namespace Microsoft.Extensions.DependencyInjection;

public static class PhoneNumberLoginOpenIddictServerBuilderExtensions
{
    public static OpenIddictServerBuilder AllowPhoneNumberFlows(this OpenIddictServerBuilder builder)
    {
        // Each call returns the same builder, so this chain enables both flows.
        return builder.AllowPinCodeFlow().AllowPhoneNumberLoginFlow();
    }

    public static OpenIddictServerBuilder AllowPinCodeFlow(this OpenIddictServerBuilder builder)
    {
        return builder.AllowCustomFlow("pin_code_credentials")
            .AddEventHandler(PhoneNumberLoginOpenIddictServerHandler.Descriptor);
    }

    public static OpenIddictServerBuilder AllowPhoneNumberLoginFlow(this OpenIddictServerBuilder builder)
    {
        return builder.AllowCustomFlow("PhoneNumberLogin_credentials");
    }
}
