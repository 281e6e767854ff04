/*
 * Runs a token server over an in-memory Identity database and seeds it from the configuration
 * section Seed before it serves requests. Services come from the
 * VcpPhoneNumberLoginDomainOpenIddictModule application, and requests pass auditing, then
 * authentication, then the token endpoint. Seeding runs in its own async scope so the scoped
 * managers and stores can be resolved, and it skips a client or user that already exists.
 */
using EvreVex.Vcp.PhoneNumberLogin;
using EvreVex.Vcp.PhoneNumberLogin.Identity;
using Ixtetor.Vcp.Auditing;
using Ixtetor.Vcp.Identity;
using Ixtetor.Vcp.Modularity;
using Ixtetor.Vcp.OpenIddict;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

var builder = WebApplication.CreateBuilder(args);
// The in-memory provider has no transactions, and EF Core by default turns this warning into an
// exception when a transaction is begun.
builder.Services.AddDbContext<VcpIdentityDbContext>(options => options
    .UseInMemoryDatabase("AuthServer")
    .ConfigureWarnings(warnings => warnings.Ignore(InMemoryEventId.TransactionIgnoredWarning)));
builder.Services.AddApplication<VcpPhoneNumberLoginDomainOpenIddictModule>();

var app = builder.Build();
app.UseAuditing();
app.UseAuthentication();
app.MapTokenEndpoint();

await using (var scope = app.Services.CreateAsyncScope())
{
    var seed = app.Configuration.GetSection("Seed");
    var applicationManager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
    var client = seed.GetSection("Client");
    // Looking the client up by ClientId first keeps a second seeding from creating a duplicate.
    if (await applicationManager.FindByClientIdAsync(client["ClientId"]!) == null)
    {
        await applicationManager.CreateAsync(new OpenIddictApplicationDescriptor
        {
            ClientId = client["ClientId"],
            ClientSecret = client["ClientSecret"],
            ClientType = ClientTypes.Confidential,
            Permissions =
            {
                Permissions.Endpoints.Token,
                Permissions.Prefixes.GrantType + "PhoneNumberLogin_credentials",
                Permissions.Prefixes.GrantType + "pin_code_credentials"
            }
        });
    }

    var userManager = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
    var pinCodeStore = scope.ServiceProvider.GetRequiredService<IdentityUserPinCodeStore>();
    foreach (var seedUser in seed.GetSection("Users").GetChildren())
    {
        if (await userManager.FindByNameAsync(seedUser["UserName"]!) != null)
        {
            continue;
        }

        var user = new IdentityUser { UserName = seedUser["UserName"], PhoneNumber = seedUser["PhoneNumber"], PhoneNumberConfirmed = true };
        // A missing ShouldChangePinCode key reads as false.
        user.SetShouldChangePasswordOnNextLogin(seedUser.GetValue<bool>("ShouldChangePinCode"));
        var result = await userManager.CreateAsync(user, seedUser["Password"]!);
        if (!result.Succeeded)
        {
            // If a validator rejects the user, startup stops with all error descriptions joined by
            // spaces.
            throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
        }

        // The PIN code is set only after CreateAsync succeeded, because it is stored as a token of
        // that user.
        await pinCodeStore.SetPinCodeAsync(user, seedUser["PinCode"]!);
    }
}

app.Run();

public partial class Program;
