/*
 * Registers the phone-number and PIN-code grant types with the OpenIddict server. Before services
 * are configured it enables both custom flows on the server builder. It then binds app-secret and
 * HMAC options from configuration, adds default validator and resolver services, and maps each
 * grant type name to its handler object.
 */
using Ixtetor.Vcp.Modularity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Ixtetor.Vcp.OpenIddict;
using Ixtetor.Vcp.OpenIddict.ExtensionGrantTypes;
using EvreVex.Vcp.PhoneNumberLogin;
using Ixtetor.Vcp.IdentityDevice;
using EvreVex.Vcp.Security.Hmac;
using Microsoft.Extensions.Configuration;
using EvreVex.Vcp.Security.AppSecrets;

namespace EvreVex.Vcp.PhoneNumberLogin;

[DependsOn(
    typeof(VcpOpenIddictAspNetCoreModule),
    typeof(IdentityDeviceDomainSharedModule),
    typeof(VcpPhoneNumberLoginDomainModule))]
public class VcpPhoneNumberLoginDomainOpenIddictModule : VcpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        PreConfigure<OpenIddictServerBuilder>(builder =>
        {
            builder.AllowPhoneNumberFlows();
        });
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        Configure<AppSecretOptions>(configuration.GetSection("AppSecrets"));
        Configure<HmacOptions>(configuration.GetSection("Hmac"));
        // TryAdd keeps any implementation registered earlier, so an application can put in its own
        // validator or resolver.
        context.Services.TryAddTransient<IHmacValidator, HmacValidator>();
        context.Services.TryAddTransient<IAppSecretResolver, DefaultAppSecretResolver>();

        Configure<VcpOpenIddictExtensionGrantsOptions>(options =>
        {
            // The keys match the grant type names enabled in PreConfigureServices.
            options.Grants.Add("PhoneNumberLogin_credentials", new PhoneNumberLoginTokenExtensionGrant());
            options.Grants.Add("pin_code_credentials", new PhoneNumberPinCodeTokenExtensionGrant());
        });
    }
}
