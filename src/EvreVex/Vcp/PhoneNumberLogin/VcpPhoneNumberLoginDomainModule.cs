/*
 * Registers the phone number login services: PIN code options bound from the configuration section
 * PinCode, localization, and the scoped lookup, PIN code store and PIN code manager.
 */
using EvreVex.Vcp.PhoneNumberLogin.Identity;
using Ixtetor.Vcp.Modularity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EvreVex.Vcp.PhoneNumberLogin;

public class VcpPhoneNumberLoginDomainModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<PinCodeOptions>(context.Services.GetConfiguration().GetSection("PinCode"));
        context.Services.AddLocalization();
        // TryAddScoped keeps any registration made before this module runs, so a host can replace
        // these services.
        context.Services.TryAddScoped<IUniquePhoneNumberIdentityUserRepository, UniquePhoneNumberIdentityUserRepository>();
        context.Services.TryAddScoped<IdentityUserPinCodeStore>();
        context.Services.TryAddScoped<IUserPinCodeManager, UserPinCodeManager>();
    }
}
