// Stand-in for the Ixtetor.Vcp framework's Identity module, which no registry serves: it hands on to ASP.NET Core
// Identity and its EF Core stores; security logs go to the logger.
using Ixtetor.Vcp.Settings;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtetor.Vcp.Identity;

public class IdentityUser : IdentityUser<Guid>
{
    public IdentityUser() => Id = Guid.NewGuid();

    public virtual bool ShouldChangePasswordOnNextLogin { get; protected set; }

    public virtual DateTimeOffset? LastPasswordChangeTime { get; protected internal set; }

    public virtual void SetShouldChangePasswordOnNextLogin(bool shouldChangePasswordOnNextLogin) =>
        ShouldChangePasswordOnNextLogin = shouldChangePasswordOnNextLogin;
}

public class IdentityUserManager(
    IUserStore<IdentityUser> store,
    IOptions<IdentityOptions> optionsAccessor,
    IPasswordHasher<IdentityUser> passwordHasher,
    IEnumerable<IUserValidator<IdentityUser>> userValidators,
    IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
    ILookupNormalizer keyNormalizer,
    IdentityErrorDescriber errors,
    IServiceProvider services,
    ILogger<IdentityUserManager> logger,
    ISettingProvider settingProvider)
    : UserManager<IdentityUser>(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
{
    /// <summary>True when the setting Identity.Password.PasswordChangePeriodDays is set and that many days passed since the last password change.</summary>
    public virtual async Task<bool> ShouldPeriodicallyChangePasswordAsync(IdentityUser user)
    {
        var days = await settingProvider.GetAsync("Identity.Password.PasswordChangePeriodDays", 0);
        return days > 0 && user.LastPasswordChangeTime?.AddDays(days) <= DateTimeOffset.UtcNow;
    }

    protected override async Task<IdentityResult> UpdatePasswordHash(IdentityUser user, string newPassword, bool validatePassword)
    {
        var result = await base.UpdatePasswordHash(user, newPassword, validatePassword);
        if (result.Succeeded)
        {
            user.LastPasswordChangeTime = DateTimeOffset.UtcNow;
        }

        return result;
    }
}

/// <summary>The request's IdentityOptions; SetAsync copies the lockout and sign-in settings that are set into them.</summary>
public class IdentityOptionsManager(IOptionsFactory<IdentityOptions> factory, ISettingProvider settings) : OptionsManager<IdentityOptions>(factory)
{
    public virtual async Task SetAsync()
    {
        var lockout = Value.Lockout;
        lockout.AllowedForNewUsers = await settings.GetAsync("Identity.Lockout.AllowedForNewUsers", lockout.AllowedForNewUsers);
        lockout.MaxFailedAccessAttempts = await settings.GetAsync("Identity.Lockout.MaxFailedAccessAttempts", lockout.MaxFailedAccessAttempts);
        lockout.DefaultLockoutTimeSpan = await settings.GetAsync("Identity.Lockout.LockoutDuration", lockout.DefaultLockoutTimeSpan);
        var signIn = Value.SignIn;
        signIn.RequireConfirmedEmail = await settings.GetAsync("Identity.SignIn.RequireConfirmedEmail", signIn.RequireConfirmedEmail);
        signIn.RequireConfirmedPhoneNumber = await settings.GetAsync("Identity.SignIn.RequireConfirmedPhoneNumber", signIn.RequireConfirmedPhoneNumber);
    }
}

public static class IdentityOptionsExtensions
{
    public static Task SetAsync(this IOptions<IdentityOptions> options) =>
        (options as IdentityOptionsManager)?.SetAsync() ?? Task.CompletedTask;
}

public class IdentitySecurityLogContext
{
    public string Identity { get; set; }
    public string Action { get; set; }
    public string UserName { get; set; }
    public string ClientId { get; set; }
    public Dictionary<string, object> ExtraProperties { get; } = new();

    public IdentitySecurityLogContext WithProperty(string key, object value)
    {
        ExtraProperties[key] = value;
        return this;
    }
}

public class IdentitySecurityLogManager(ILogger<IdentitySecurityLogManager> logger)
{
    public virtual Task SaveAsync(IdentitySecurityLogContext context)
    {
        logger.LogInformation("Security log: {Identity} {Action} user: {UserName}, client: {ClientId}, properties: {Properties}",
            context.Identity, context.Action, context.UserName, context.ClientId, context.ExtraProperties);
        return Task.CompletedTask;
    }
}

public static class IdentitySecurityLogActionConsts
{
    public const string ChangePassword = "ChangePassword";
    public const string LoginNotAllowed = "LoginNotAllowed";
}

/// <summary>The users for Identity's EF Core stores and the OpenIddict entities; the host gives it a provider.</summary>
public class VcpIdentityDbContext(DbContextOptions<VcpIdentityDbContext> options) : IdentityUserContext<IdentityUser, Guid>(options)
{
    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.UseOpenIddict();
    }
}
