/*
 * Starts the example host in memory through WebApplicationFactory and adds itself as a logger
 * provider, so every message the host logs, at any level and category, ends up formatted in Logs.
 * Tests use it as a class fixture and build on PostAsync, which sends the mobile-app client's
 * credentials plus name/value pairs to /connect/token and returns the parsed JSON body. PinAsync
 * adds the device fields of the pin grant, ActivateAsync and Otp read the one-time password back
 * out of Logs, CreateUserAsync seeds a user through the host's own services, and AssertError
 * checks a localized error response.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvreVex.Vcp.PhoneNumberLogin;
using EvreVex.Vcp.PhoneNumberLogin.Identity;
using EvreVex.Vcp.PhoneNumberLogin.Localization;
using Ixtetor.Vcp.Identity;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Security.Tests;

/// <summary>The example host, with the messages it logs kept for the tests.</summary>
public class AuthServerFixture : WebApplicationFactory<Program>, ILoggerProvider, ILogger
{
    /// <summary>
    /// Pin that CreateUserAsync sets and ActivateAsync sends by default; the tests import it
    /// statically and send it as the right pin.
    /// </summary>
    public const string PinCode = "246810";

    /// <summary>
    /// The host calls Log on its own threads while tests enumerate this queue, so it must allow
    /// concurrent adds and reads; entries are never removed, so it grows for the fixture's
    /// lifetime.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    /// <summary>
    /// Hooking logging in here is the fixture's only change to the host.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureLogging(logging => logging.AddProvider(this));

    /// <summary>Posts the client's credentials and the given name/value pairs to the token endpoint.</summary>
    public async Task<JsonElement> PostAsync(params string[] parameters)
    {
        // The client credentials go into the form body of every request, ahead of the caller's
        // pairs.
        var form = new List<KeyValuePair<string, string>> { new("client_id", "mobile-app"), new("client_secret", "mobile-app-secret") };
        // The parameters must come as name/value pairs: with an odd count, parameters[i + 1] goes
        // past the end and throws.
        for (var i = 0; i < parameters.Length; i += 2)
        {
            form.Add(new(parameters[i], parameters[i + 1]));
        }

        // Each call makes a new client. The body is parsed whatever the status code, so errors
        // come back as JSON just like tokens; a body that is not JSON makes Parse throw.
        var response = await CreateClient().PostAsync("/connect/token", new FormUrlEncodedContent(form));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public Task<JsonElement> PinAsync(string phoneNumber, string deviceId, params string[] parameters) => PostAsync(
    [
        "grant_type", "pin_code_credentials", "phone_number", phoneNumber, "device.id", deviceId, "device.name", "My phone",
        "device.os", "Android 15", "device.model", "Pixel 9", "device.type", "Android", .. parameters
    ]);

    /// <summary>Asks for the device's activation and sends the one-time password that the device module logged.</summary>
    public async Task<JsonElement> ActivateAsync(string phoneNumber, string deviceId, string pinCode = PinCode)
    {
        // Without otp_refid the device is not yet active, so this first call answers with an
        // otp_refid instead of a token.
        var refId = (await PinAsync(phoneNumber, deviceId, "pin_code", pinCode)).GetProperty("otp_refid").GetString();
        // The second call repeats the request with the reference and the password the host logged
        // for it.
        return await PinAsync(phoneNumber, deviceId, "pin_code", pinCode, "otp_refid", refId, "otp_code", Otp(refId));
    }

    /// <summary>
    /// Takes the first logged message that matches the reference and returns its digits; First
    /// throws if no such message has been logged yet.
    /// </summary>
    public string Otp(string refId) => Logs.Select(m => Regex.Match(m, $"Device activation {refId}: one-time password (\\d+)"))
        .First(m => m.Success).Groups[1].Value;

    /// <summary>A user of its own for a test, with a confirmed phone number and <see cref="PinCode"/>; returns the phone number.</summary>
    public async Task<string> CreateUserAsync()
    {
        // Upper bound is exclusive, so the number always has ten digits, e.g. +494567891234,
        // giving each test its own user in the shared host.
        var phoneNumber = "+49" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await using var scope = Services.CreateAsyncScope();
        // The user name is "u" plus the number without its plus sign, e.g. u494567891234; tests
        // rebuild it the same way with phoneNumber[1..].
        var user = new IdentityUser { UserName = "u" + phoneNumber[1..], PhoneNumber = phoneNumber, PhoneNumberConfirmed = true };
        Assert.True((await scope.ServiceProvider.GetRequiredService<IdentityUserManager>().CreateAsync(user)).Succeeded);
        await scope.ServiceProvider.GetRequiredService<IdentityUserPinCodeStore>().SetPinCodeAsync(user, PinCode);
        return phoneNumber;
    }

    /// <summary>The response is the error with the localized text of the code, and with its error_uri when the handler localized it.</summary>
    public void AssertError(JsonElement response, string error, string code, bool localizedByHandler = true)
    {
        // Expected texts come from the host's own localizer, so the check holds whatever the
        // configured resources say.
        var localizer = Services.GetRequiredService<IStringLocalizer<PhoneNumberLoginResource>>();
        Assert.Equal(error, response.GetProperty("error").GetString());
        var description = response.GetProperty("error_description").GetString();
        // Ensures the raw resource key did not leak into the description untranslated.
        Assert.DoesNotContain(PhoneNumberLoginErrorCodes.Prefix, description);
        Assert.Equal(localizer[PhoneNumberLoginErrorCodes.Prefix + code].Value, description);
        if (localizedByHandler)
        {
            // ErrorUri is a format entry that takes the code as its argument.
            Assert.Equal(localizer["ErrorUri", code].Value, response.GetProperty("error_uri").GetString());
        }
    }

    /// <summary>
    /// Every category gets this same instance, so all loggers write to the one queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    /// <summary>
    /// Scopes are not tracked; a null scope adds nothing to messages.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// All levels are enabled so that nothing is filtered before Log.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Only the formatter's text is kept; an exception shows up only if the formatter puts it in.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
        Logs.Enqueue(formatter(state, exception));
}
