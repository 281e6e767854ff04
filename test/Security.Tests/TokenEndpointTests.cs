/*
 * Drives the example host's token endpoint end to end through AuthServerFixture: phone-number
 * login by password or code, the pin_code_credentials grant with device activation by one-time
 * password, HMAC-signed pins, PIN change, lockouts and logging. All tests in the class share one
 * host through IClassFixture, so failure counters, seeded users and configuration persist between
 * them; most tests make a fresh user and use device ids of their own, and the one that edits
 * configuration sets it back in finally. Failures are checked with AssertError, successes with
 * Token, which reads the access token as a JWT.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvreVex.Vcp.Security.AppSecrets;
using EvreVex.Vcp.Security.Hmac;
using Ixtetor.Vcp.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Xunit;
using static Security.Tests.AuthServerFixture;

namespace Security.Tests;

public class TokenEndpointTests(AuthServerFixture server) : IClassFixture<AuthServerFixture>
{
    /// <summary>
    /// Used by two tests, with devices device-e and device-l, so their failure counts stay on
    /// separate devices.
    /// </summary>
    private const string UnknownPhoneNumber = "+10000000000";

    private static JsonWebToken Token(JsonElement response)
    {
        // The whole response is the failure message, so an error body shows in the test output.
        Assert.True(response.TryGetProperty("access_token", out var token), response.ToString());
        // Only parses the token to read its claims; nothing here checks its signature.
        return new JsonWebToken(token.GetString());
    }

    /// <summary>A pin_hmac header, signed independently of SignatureHelper.</summary>
    private static string Sign(string secret, string content, string path = "/connect/token", long? timestamp = null)
    {
        // With ms = 1000 and content "body", the signed text is
        // "1000\nbody\npost\n/connect/token\n" and the header is
        // mobile-app:<base64>:1000:nonce-1000.
        var ms = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The whole text is lowercased, content and path included, and the method is written as
        // "post".
        var text = $"{ms}\n{content}\npost\n{path}\n".ToLower();
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.ASCII.GetBytes(secret), Encoding.UTF8.GetBytes(text)));
        // The nonce comes from the timestamp, so two headers made in the same millisecond share
        // it.
        return $"mobile-app:{signature}:{ms}:nonce-{ms}";
    }

    /// <summary>
    /// +15550000001 is expected to belong to the seeded user alice.
    /// </summary>
    private Task<JsonElement> PhoneNumberLoginAsync(params string[] parameters) =>
        server.PostAsync(["grant_type", "PhoneNumberLogin_credentials", "phone_number", "+15550000001", .. parameters]);

    private async Task<string> PhoneCodeAsync(string userName)
    {
        await using var scope = server.Services.CreateAsyncScope();
        var userManager = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
        // Makes a phone token with the purpose LoginByPhoneNumber; the login succeeds only if the
        // handler checks the same provider and purpose.
        return await userManager.GenerateUserTokenAsync(await userManager.FindByNameAsync(userName), TokenOptions.DefaultPhoneProvider, "LoginByPhoneNumber");
    }

    [Fact]
    public async Task Phone_number_login_by_password_and_by_phone_code()
    {
        Token(await PhoneNumberLoginAsync("password", "Alice-Passw0rd"));
        Assert.Equal("alice", Token(await PhoneNumberLoginAsync("code", await PhoneCodeAsync("alice"))).GetClaim("name").Value);
    }

    [Fact]
    public async Task Phone_number_login_refuses_a_wrong_code_a_wrong_password_and_no_credentials()
    {
        // The phone-number login errors are checked without error_uri, since that handler does not
        // set it.
        server.AssertError(await PhoneNumberLoginAsync("code", "not-a-code"), "invalid_grant", "6010", false);
        server.AssertError(await PhoneNumberLoginAsync("password", "wrong"), "invalid_grant", "6012", false);
        server.AssertError(await PhoneNumberLoginAsync(), "invalid_request", "6011", false);

        // Wrong codes count for the user: at the setting's most (3), a right code is refused too.
        var phoneNumber = await server.CreateUserAsync();
        // Three wrong codes on a fresh user reach the limit of 3, so the next, correct code must
        // be refused with 6016 rather than accepted.
        for (var i = 0; i < 3; i++)
        {
            server.AssertError(await server.PostAsync("grant_type", "PhoneNumberLogin_credentials", "phone_number", phoneNumber, "code", "not-a-code"),
                "invalid_grant", "6010", false);
        }

        server.AssertError(await server.PostAsync("grant_type", "PhoneNumberLogin_credentials", "phone_number", phoneNumber,
            "code", await PhoneCodeAsync("u" + phoneNumber[1..])), "invalid_grant", "6016", false);
    }

    [Fact]
    public async Task New_device_is_activated_by_otp_then_the_pin_signs_in()
    {
        var phoneNumber = await server.CreateUserAsync();
        // A device the user has not used yet answers the right pin with otp_required and an
        // otp_refid, not with a token.
        var required = await server.PinAsync(phoneNumber, "device-a", "pin_code", PinCode);
        server.AssertError(required, "otp_required", "6018");

        var refId = required.GetProperty("otp_refid").GetString();
        var token = Token(await server.PinAsync(phoneNumber, "device-a", "pin_code", PinCode, "otp_refid", refId, "otp_code", server.Otp(refId)));
        // The amr claim marks a pin sign-in; device_id carries a GUID rather than the device id
        // the client sent.
        Assert.Equal("pinc", token.GetClaim("amr").Value);
        Assert.True(Guid.TryParse(token.GetClaim("device_id").Value, out _));

        // The same device now gets a token with the pin alone, without any OTP.
        Token(await server.PinAsync(phoneNumber, "device-a", "pin_code", PinCode));
    }

    [Fact]
    public async Task Pin_hmac_signed_with_the_app_secret_signs_in_and_a_wrong_signature_does_not()
    {
        var phoneNumber = await server.CreateUserAsync();
        Token(await server.ActivateAsync(phoneNumber, "device-h"));
        // The signed content is client id, client secret, phone number and pin joined with no
        // separator.
        var content = "mobile-app" + "mobile-app-secret" + phoneNumber + PinCode;

        var signed = Sign("mobile-app-hmac-secret", content);
        Token(await server.PinAsync(phoneNumber, "device-h", "pin_hmac", signed));
        // The very same header sent a second time is refused with 6013, as is a header signed with
        // another secret.
        server.AssertError(await server.PinAsync(phoneNumber, "device-h", "pin_hmac", signed), "invalid_grant", "6013");
        server.AssertError(await server.PinAsync(phoneNumber, "device-h", "pin_hmac", Sign("another-secret", content)), "invalid_grant", "6013");
    }

    [Fact]
    public async Task Flagged_user_changes_the_pin_with_the_change_token()
    {
        // Seeded user expected to be flagged for a pin change, with pin 654321.
        const string phoneNumber = "+15550000002";
        var required = await server.ActivateAsync(phoneNumber, "device-bob", "654321");
        server.AssertError(required, "pin_code_change_required", "6022");
        Assert.NotEmpty(required.GetProperty("userId").GetString());
        var changeToken = required.GetProperty("changePinCodeToken").GetString();

        var wrongToken = await server.PinAsync(phoneNumber, "device-bob", "pin_code", "654321", "change_pin_code_token", "wrong", "new_pin_code", "135790");
        // This description is expected as plain text, not from the localizer.
        Assert.Equal("Invalid authenticator code!", wrongToken.GetProperty("error_description").GetString());

        Token(await server.PinAsync(phoneNumber, "device-bob", "pin_code", "654321", "change_pin_code_token", changeToken, "new_pin_code", "135790"));
        Token(await server.PinAsync(phoneNumber, "device-bob", "pin_code", "135790"));
        // After the change the old pin counts as a wrong pin.
        server.AssertError(await server.PinAsync(phoneNumber, "device-bob", "pin_code", "654321"), "invalid_grant", "6013");
    }

    [Fact]
    public async Task Audit_log_holds_the_grant_comment_and_user_name_and_the_security_log_its_action()
    {
        var phoneNumber = await server.CreateUserAsync();
        // A wrong pin on a new device; the test looks only at what gets logged.
        await server.PinAsync(phoneNumber, "device-audit", "pin_code", "000000");

        var userName = "u" + phoneNumber[1..];
        // Polls the queue for up to 5000 ms rather than checking once, so an audit message logged
        // after the response has returned still counts.
        Assert.True(SpinWait.SpinUntil(() => server.Logs.Any(m => m.StartsWith("Audit log:") && m.Contains($"user: {userName},")
            && m.Contains("Authentication failed. reason: invalid pin-code")), 5000));
        Assert.Contains(server.Logs, m => m.StartsWith("Security log: OpenIddict CheckPinCodeFailed") && m.Contains($"user: {userName},"));
    }

    [Fact]
    public async Task Hmac_validator_checks_the_app_the_signature_the_path_and_the_date()
    {
        var validator = server.Services.GetRequiredService<IHmacValidator>();
        // The validator gets a fixed body, method and path; the last argument is left empty.
        Task<HmacValidationResult> ValidateAsync(string header) => validator.ValidateAsync(header, "body", "POST", "/connect/token", "");
        const string secret = "mobile-app-hmac-secret";

        Assert.True((await ValidateAsync(Sign(secret, "body"))).IsSuccess());
        // Signing /auth/connect/token while validating /connect/token is still expected to pass.
        Assert.True((await ValidateAsync(Sign(secret, "body", "/auth/connect/token"))).IsSuccess());
        // A timestamp 10 minutes old must fall outside the allowed drift.
        var drifted = Sign(secret, "body", timestamp: DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeMilliseconds());
        Assert.StartsWith("Date is drifted", (await ValidateAsync(drifted)).Error);
        // "mobile-app" is 10 characters, so [10..] keeps ":signature:ms:nonce-ms" and only the app
        // id is swapped.
        Assert.Equal("Invalid id", (await ValidateAsync("unknown-app" + Sign(secret, "body")[10..])).Error);
        Assert.Equal("Invalid signature", (await ValidateAsync(Sign(secret, "other body"))).Error);
        // A header with only an id and a signature gives a null result, not an error.
        Assert.True((await ValidateAsync("mobile-app:signature")).IsNull());
        Assert.False(new AppSecretOptions { UseDefault = true }.TryGetValue("unknown-app", out _));
    }

    [Fact]
    public async Task Pin_grant_refuses_missing_parameters_missing_device_info_and_unknown_phone_numbers()
    {
        var phoneNumber = await server.CreateUserAsync();
        // No phone_number and no device fields: refused as a bad request, 6011.
        server.AssertError(await server.PostAsync("grant_type", "pin_code_credentials", "pin_code", PinCode), "invalid_request", "6011");
        server.AssertError(await server.PinAsync(phoneNumber, "device-e"), "invalid_request", "6011");
        // An empty device id has its own code, 6017.
        server.AssertError(await server.PinAsync(phoneNumber, "", "pin_code", PinCode), "invalid_request", "6017");
        // An unknown number is refused with invalid_request, not invalid_grant.
        server.AssertError(await server.PinAsync(UnknownPhoneNumber, "device-e", "pin_code", PinCode), "invalid_request", "6013");
    }

    [Fact]
    public async Task Hmac_required_refuses_a_plain_pin()
    {
        var configuration = server.Services.GetRequiredService<IConfiguration>();
        // Changes the configuration of the host every test shares; finally writes "false" back,
        // not whatever value was there before, so the tests after it see a plain pin allowed.
        configuration["PinCode:HmacRequired"] = "true";
        try
        {
            var phoneNumber = await server.CreateUserAsync();
            server.AssertError(await server.PinAsync(phoneNumber, "device-r", "pin_code", PinCode), "invalid_request", "6011");
            // With HMAC required, any pin_hmac that does not verify is a wrong pin, 6013.
            server.AssertError(await server.PinAsync(phoneNumber, "device-r", "pin_code", PinCode, "pin_hmac", "any"), "invalid_grant", "6013");
        }
        finally
        {
            configuration["PinCode:HmacRequired"] = "false";
        }
    }

    [Fact]
    public async Task Device_is_locked_out_after_its_most_failures()
    {
        // IdentityDevice:MaxFailedAccessAttempts is 5 in the host's appsettings.json.
        for (var i = 0; i < 5; i++)
        {
            // Each refused request counts against device-l even though the number is unknown.
            server.AssertError(await server.PinAsync(UnknownPhoneNumber, "device-l", "pin_code", PinCode), "invalid_request", "6013");
        }

        // The sixth attempt hits the device lockout, 6016:01, before the number is even looked at.
        server.AssertError(await server.PinAsync(UnknownPhoneNumber, "device-l", "pin_code", PinCode), "invalid_grant", "6016:01");
    }

    [Fact]
    public async Task Wrong_pins_lock_the_user_out_when_they_count_for_the_user()
    {
        // IncrementUserAccessFailed is on and the setting Identity.Lockout.MaxFailedAccessAttempts is 3 in appsettings.json.
        var phoneNumber = await server.CreateUserAsync();
        for (var i = 0; i < 3; i++)
        {
            server.AssertError(await server.PinAsync(phoneNumber, "device-u", "pin_code", "000000"), "invalid_grant", "6013");
        }

        // The right pin from another new device is still refused, so the three wrong pins counted
        // for the user and not only for device-u.
        server.AssertError(await server.PinAsync(phoneNumber, "device-u2", "pin_code", PinCode), "invalid_grant", "6016");
    }

    [Fact]
    public async Task Wrong_otp_gives_its_reason_and_an_activation_in_processing_refuses_another()
    {
        var phoneNumber = await server.CreateUserAsync();
        var refId = (await server.PinAsync(phoneNumber, "device-o", "pin_code", PinCode)).GetProperty("otp_refid").GetString();

        var failed = await server.PinAsync(phoneNumber, "device-o", "pin_code", PinCode, "otp_refid", refId, "otp_code", "wrong");
        server.AssertError(failed, "invalid_request", "6019");
        // A wrong OTP also reports its reason in otp_reason.
        Assert.Equal("InvalidCode", failed.GetProperty("otp_reason").GetString());

        // The activation for device-o is still open, so a new pin request is refused with 6051
        // instead of starting another one.
        server.AssertError(await server.PinAsync(phoneNumber, "device-o", "pin_code", PinCode), "invalid_request", "6051");
    }
}
