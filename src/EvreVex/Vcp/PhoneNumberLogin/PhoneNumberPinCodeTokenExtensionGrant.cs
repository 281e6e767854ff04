/*
 * Handles a custom token grant in which a client signs in with a confirmed phone number and a PIN
 * code, sent either as plain text or as an HMAC, from a described device. HandleAsync reads all
 * request parameters, then runs a fixed chain of checks: request shape, device validation, device
 * lockout, user lookup, sign-in permission, user lockout, PIN, optional one-time-password
 * activation, device grant and forced PIN change. The first failure returns a ForbidResult;
 * passing every check returns a SignInResult built by SetSuccessResultAsync. HandleAsync fills the
 * logger, configuration and auditing fields, so the helper methods must run after it starts.
 */
using JetBrains.Annotations;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Data;
using Ixtetor.Vcp.DependencyInjection;
using Ixtetor.Vcp.IdentityDevice.DeviceClientInfo;
using Ixtetor.Vcp.IdentityDevice.Devices;
using Ixtetor.Vcp.OpenIddict.ExtensionGrantTypes;
using EvreVex.Vcp.PhoneNumberLogin.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtetor.Vcp.Auditing;
using Ixtetor.Vcp.Identity;
using Ixtetor.Vcp.Settings;
using Ixtetor.Vcp.Validation;
using EvreVex.Vcp.Security.Hmac;
using Ixtetor.Vcp.OpenIddict;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using System;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Collections.Generic;
using IdentityUser = Ixtetor.Vcp.Identity.IdentityUser;

namespace EvreVex.Vcp.PhoneNumberLogin;

public class PhoneNumberPinCodeTokenExtensionGrant : ITokenExtensionGrant, ITransientDependency
{
    /// <summary>
    /// Assigned at the start of each HandleAsync call rather than injected. currentAuditLogScope,
    /// Forbid and the helpers read it, so none of them can run before HandleAsync has set it.
    /// </summary>
    private IAuditingManager auditingManager;
    /// <summary>
    /// Also assigned by HandleAsync. It supplies the PinCode:HmacRequired and PinCode:CheckByOldId
    /// switches; both default to false when the keys are absent.
    /// </summary>
    private IConfiguration configuration;
    /// <summary>
    /// Resolved per request in HandleAsync and shared with every helper that logs, including
    /// VerifyOtpAsync and TryRegisterActivationDeviceAsync.
    /// </summary>
    private ILogger<PhoneNumberPinCodeTokenExtensionGrant> logger;

    /// <summary>
    /// Re-read from the auditing manager on every access, so it is null whenever no audit scope is
    /// active for the current request.
    /// </summary>
    [CanBeNull] private IAuditLogScope currentAuditLogScope => auditingManager.Current;

    /// <summary>
    /// Grant type identifier for this handler. The same string is written as the GrantType property
    /// in both the audit log and the security log.
    /// </summary>
    public string Name => "pin_code_credentials";

    /// <summary>
    /// Every early return below produces an OpenIddict error response whose Error and
    /// ErrorDescription come from the properties passed to Forbid. Failures after the device is
    /// known also increment the device's failure counter, so repeated bad attempts can trigger the
    /// device lockout checked at the start of the next request.
    /// </summary>
    public virtual async Task<IActionResult> HandleAsync(ExtensionGrantContext context)
    {
        logger = GetRequiredService<ILogger<PhoneNumberPinCodeTokenExtensionGrant>>(context);

        var identityOptions = GetRequiredService<IOptions<IdentityOptions>>(context);

        auditingManager = GetRequiredService<IAuditingManager>(context);

        configuration = GetRequiredService<IConfiguration>(context);

        // CurrentValue is read once, so one request uses a single snapshot of the PIN options even
        // if the options change while it runs.
        var pinCodeOptions = GetRequiredService<IOptionsMonitor<PinCodeOptions>>(context).CurrentValue;

        // A missing parameter yields null through the null-conditional call, which the
        // IsNullOrWhiteSpace checks below treat as absent.
        var phoneNumber = context.Request.GetParameter("phone_number")?.ToString();
        var code = context.Request.GetParameter("pin_code")?.ToString();
        var pinHmac = context.Request.GetParameter("pin_hmac")?.ToString();

        // Built before validation, so the device description is available for logging and audit
        // even when the request is rejected early.
        var deviceInfo = GetDeviceInfo(context);

        var otpCode = context.Request.GetParameter("otp_code")?.ToString();
        var otpRefId = context.Request.GetParameter("otp_refid")?.ToString();

        var changePinCodeToken = context.Request.GetParameter("change_pin_code_token")?.ToString();
        var newPinCode = context.Request.GetParameter("new_pin_code")?.ToString();
        // A request counts as an OTP verification only when both otp_refid and otp_code carry
        // text; either one alone leaves verifyOtp false.
        var verifyOtp = !otpRefId.IsNullOrWhiteSpace() && !otpCode.IsNullOrWhiteSpace();
        // Like verifyOtp, both the token and the new PIN must be present for this flag to be true.
        var changePinCode = !changePinCodeToken.IsNullOrWhiteSpace() && !newPinCode.IsNullOrWhiteSpace();
        // The HMAC requirement from configuration applies only to a plain login. With otp_refid
        // and otp_code both present, hmacRequired is false even when PinCode:HmacRequired is true.
        var hmacRequired = !verifyOtp && !changePinCode && configuration.GetValue("PinCode:HmacRequired", false);

        // Records the client and phone number before any validation, so even rejected requests
        // carry them in the audit log.
        if (currentAuditLogScope != null)
        {
            currentAuditLogScope.Log.ClientId = context.Request.ClientId;
            currentAuditLogScope.Log.SetProperty("GrantType", Name);
            currentAuditLogScope.Log.SetProperty("PhoneNumber", phoneNumber);
        }

        if (phoneNumber.IsNullOrWhiteSpace())
        {
            logger.LogInformation("Invalid grant type: phone number not found");
            return Forbid("parameter phone number not found", new AuthenticationProperties(new Dictionary<string, string>()
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6011"
            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // At least one PIN form must be present. A plain pin_code alone passes here but is
        // rejected by the next check when hmacRequired is true.
        if (code.IsNullOrWhiteSpace() && pinHmac.IsNullOrWhiteSpace())
        {
            logger.LogInformation("Invalid grant type: pin_code or pin_hmac not found");
            return Forbid("parameter pin_code or pin_hmac not found", new AuthenticationProperties(new Dictionary<string, string>()
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6011"

            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (hmacRequired && pinHmac.IsNullOrWhiteSpace())
        {
            logger.LogInformation("Invalid grant type: pin_hmac not found");
            return Forbid("parameter pin_hmac not found", new AuthenticationProperties(new Dictionary<string, string>()
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6011"

            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // Full device validation is requested only for a plain login. OTP verification and PIN
        // change requests get the reduced validation.
        if (!await ValidateDeviceInfo(context, deviceInfo, verifyOtp == false && changePinCode == false))
        {
            logger.LogInformation("Invalid grant type: device info missing, verifyOtp: {verifyOtp}, {@device}", verifyOtp, deviceInfo);
            return Forbid("parameter device info missing", new AuthenticationProperties(new Dictionary<string, string>()
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6017"

            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        var identityDeviceManager = GetRequiredService<IIdentityDeviceManager>(context);
        // The user is not known yet, so the lockout is checked for the device alone; the user
        // argument is null.
        if (await identityDeviceManager.IsLockedOutAsync(null, deviceInfo.Id))
        {
            logger.LogInformation(
                "Authentication failed for phoneNumber: {phoneNumber}, device: {deviceId}, reason: device locked out",
                phoneNumber, deviceInfo.Id);
            await SaveSecurityLogAsync(context, null, phoneNumber, deviceInfo, PhoneNumberLoginConsts.Actions.DeviceLockout);
            return Forbid("Authentication failed. reason: device locked out", new AuthenticationProperties(new Dictionary<string, string>()
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6016:01"

            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // 不再依赖 HttpContext 来获取配置
        await identityOptions.SetAsync();

        var repository = GetRequiredService<IUniquePhoneNumberIdentityUserRepository>(context);

        // Only a confirmed phone number matches. An unknown or unconfirmed number counts as a
        // failed attempt against the device alone.
        var identityUser = await repository.FindByConfirmedPhoneNumberAsync(phoneNumber);
        if (identityUser == null)
        {
            logger.LogInformation("Invalid grant type: phone number not register");
            await identityDeviceManager.AccessFailedAsync(null, deviceInfo.Id);
            return Forbid($"phone number '{phoneNumber}' not registered",
                new AuthenticationProperties(new Dictionary<string, string>()
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6013"

                }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // From here on the audit entry names the resolved user.
        currentAuditLogScope.UpdateLog(logInfo =>
        {
            logInfo.UserName = identityUser.UserName;
        });

        var signInManager = GetRequiredService<SignInManager<IdentityUser>>(context);

        // 判断用户是否能够进行登录
        if (!await signInManager.CanSignInAsync(identityUser))
        {
            logger.LogInformation("Authentication failed for username: {username}, reason: not allowed",
                identityUser.UserName);
            // A refusal from the sign-in manager still counts as a failed attempt for this user
            // and device pair.
            await identityDeviceManager.AccessFailedAsync(identityUser.Id, deviceInfo.Id);
            return Forbid("Authentication failed. reason: not allowed",
                new AuthenticationProperties(new Dictionary<string, string>()
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6015"
                }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        var userManager = GetRequiredService<IdentityUserManager>(context);
        // 用户已被锁定
        if (await userManager.IsLockedOutAsync(identityUser))
        {
            logger.LogInformation("Authentication failed for username: {username}, reason: locked out",
                identityUser.UserName);
            await identityDeviceManager.AccessFailedAsync(identityUser.Id, deviceInfo.Id);
            await SaveSecurityLogAsync(context, identityUser, phoneNumber, deviceInfo, OpenIddictSecurityLogActionConsts.LoginLockedout);
            return Forbid("Authentication failed. reason: locked out",
                new AuthenticationProperties(new Dictionary<string, string>()
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6016"
                }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // 账号校验
        // PIN
        var pincodeValid = false;
        var pinCodeStore = GetRequiredService<IdentityUserPinCodeStore>(context);
        // HMAC validation runs when no plain PIN was sent or when configuration requires it. If
        // both pin_code and pin_hmac are sent and HMAC is not required, the plain PIN is checked
        // and pin_hmac is ignored. During OTP verification the OTP code takes the place of the
        // stored PIN inside the HMAC content.
        if (code.IsNullOrWhiteSpace() || hmacRequired)
        {
            // 密文校验
            pincodeValid = await CheckHmacAsync(context,
                userManager.PasswordHasher,
                identityUser,
                pinHmac,
                verifyOtp ? otpCode : null);
        }
        else
        {
            pincodeValid = await pinCodeStore.CheckPinCodeAsync(identityUser, code);
        }
        if (!pincodeValid)
        {
            // The device counter always rises on a bad PIN; the user's own failure counter rises
            // only when PinCodeOptions.IncrementUserAccessFailed is set.
            await identityDeviceManager.AccessFailedAsync(identityUser.Id, deviceInfo.Id);

            if(pinCodeOptions.IncrementUserAccessFailed)
            {
                await userManager.AccessFailedAsync(identityUser);
            }

            logger.LogInformation("Authentication failed for username: {username} with pinHmac {pinHmac}, reason: invalid pin-code",
                identityUser.UserName,
                pinHmac);

            await SaveSecurityLogAsync(context, identityUser, phoneNumber, deviceInfo, PhoneNumberLoginConsts.Actions.CheckPinCodeFailed);
            return Forbid("Authentication failed. reason: invalid pin-code",
                new AuthenticationProperties(new Dictionary<string, string>()
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6013"
                }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // OTP verification comes after the PIN check, so an activation is accepted only for a
        // caller who also proved the PIN or HMAC.
        if (verifyOtp)
        {
            // On success the activation for this refId is accepted for this device id, which lets
            // the device grant check below pass for the same device.
            var (verifyResult, verifyOtpReason) = await VerifyOtpAsync(context, identityUser, deviceInfo, otpRefId, otpCode, pinCodeOptions);
            if (!verifyResult)
            {
                logger.LogInformation("verifyOtp failed for username: {username}, reason: {verifyOtpReason}, otpRefId: {otpRefId},",
                    identityUser.UserName,
                    verifyOtpReason,
                    otpRefId);

                await identityDeviceManager.AccessFailedAsync(identityUser.Id, deviceInfo.Id);
                await SaveSecurityLogAsync(context, identityUser, phoneNumber, deviceInfo, PhoneNumberLoginConsts.Actions.VerifyOtpFailed,
                    ctx =>
                    {
                        ctx.WithProperty("Reason", verifyOtpReason);
                    });
                // The OTP reason string (InvalidDeviceId, InvalidInfo, InvalidCode or General) is
                // returned to the client in the .otp_reason property.
                return Forbid($"verifyOtp failed. reason: {verifyOtpReason}",
                    new AuthenticationProperties(new Dictionary<string, string>()
                    {
                        [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6019",
                        [".otp_reason"] = verifyOtpReason
                    }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            logger.LogInformation("verifyOtp success for username: {username} with code otpRefId: {otpRefId},",
                    identityUser.UserName,
                    otpRefId);
        }

        // Uses the device built at the start of the request; the returned Id becomes the device_id
        // claim on success.
        var deviceGrantResult = await IsDeviceGrantedAsync(context, identityUser, deviceInfo);
        if (!deviceGrantResult.Succeeded)
        {
            // After an OTP verification a device failure is returned straight away, with no
            // security log entry and no new activation attempt.
            if (verifyOtp)
            {
                logger.LogInformation("Authentication failed after verifyOtp for username: {username}, reason: device {deviceFailure} {@device}", identityUser.UserName, deviceGrantResult.Failure, deviceInfo);
                return Forbid($"Authentication failed after verifyOtp. reason: device {deviceGrantResult.Failure}",
                    new AuthenticationProperties(new Dictionary<string, string>()
                    {
                        [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = PhoneNumberLoginErrorCodes.GetDeviceGrantFailure(deviceGrantResult.Failure)
                    }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            logger.LogInformation("Authentication failed for username: {username}, reason: device {deviceFailure} {@device}",
                                       identityUser.UserName, deviceGrantResult.Failure, deviceInfo);

            await SaveSecurityLogAsync(context, identityUser, phoneNumber, deviceInfo,
                action: deviceGrantResult.ToIdentitySecurityLogAction());

            // An unauthorized device starts a new activation instead of a plain refusal. The
            // otp_required error carries the activation RefId in .otp_refid, and the client can
            // send it back as otp_refid together with otp_code to complete VerifyOtpAsync.
            if (deviceGrantResult.Failure == DeviceGrantFailure.Unauthorized)
            {
                var (registerSuccess, deviceActivation, registerError) = await TryRegisterActivationDeviceAsync(context, identityUser, deviceInfo);
                if (registerSuccess)
                {
                    logger.LogInformation("RegisterActivationDevice:Success: for username: {username}, reason: device {@device}, activation: {@activation}",
                        identityUser.UserName, deviceInfo, deviceActivation);

                    return Forbid($"Authentication failed. reason: device {DeviceGrantFailure.Unauthorized}",
                        new AuthenticationProperties(new Dictionary<string, string>()
                        {
                            [OpenIddictServerAspNetCoreConstants.Properties.Error] =  "otp_required",
                            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6018",
                            [".otp_refid"] = deviceActivation.RefId
                        }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                }

                logger.LogWarning("RegisterActivationDevice:Failed: for username: {username}, reason: device {@device}",
                    identityUser.UserName, deviceInfo);

                // registerError is the description code chosen by TryRegisterActivationDeviceAsync
                // for the exception that stopped the activation.
                return Forbid($"Authentication failed. reason: device {deviceGrantResult.Failure}",
                   new AuthenticationProperties(new Dictionary<string, string>()
                   {
                       [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidRequest,
                       [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = registerError
                   }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

            }

            return Forbid($"Authentication failed. reason: device {deviceGrantResult.Failure}",
                new AuthenticationProperties(new Dictionary<string, string>()
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = PhoneNumberLoginErrorCodes.GetDeviceGrantFailure(deviceGrantResult.Failure)
                }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // A forced or periodic change blocks the token until a PIN change succeeds within this
        // same request.
        if (identityUser.ShouldChangePasswordOnNextLogin ||
            await userManager.ShouldPeriodicallyChangePasswordAsync(identityUser))
        {
            // A login done by HMAC sends no pin_code, so the current PIN for the change comes from
            // the CurrentPinCode parameter.
            var currentPinCode = code ?? context.Request.GetParameter("CurrentPinCode")?.ToString();
            if (!changePinCodeToken.IsNullOrWhiteSpace() &&
                !currentPinCode.IsNullOrWhiteSpace() &&
                !newPinCode.IsNullOrWhiteSpace())
            {
                // 输入了身份验证器里面的账户码来修改密码
                if (!changePinCodeToken.IsNullOrWhiteSpace() &&
                    await userManager.VerifyUserTokenAsync(identityUser,
                    TokenOptions.DefaultProvider,
                    "changePinCode",
                    changePinCodeToken))
                {
                    // The token checked above must have been produced by GenerateUserTokenAsync
                    // with the same provider and the same changePinCode purpose, as in the
                    // pin_code_change_required response further down.
                    var userPinCodeManager = GetRequiredService<IUserPinCodeManager>(context);
                    var changePinCodeResult = await userPinCodeManager.ChangePinCodeAsync(
                        identityUser.Id,
                        currentPinCode,
                        newPinCode,
                        false);

                    if (changePinCodeResult.Succeeded)
                    {
                        await SaveSecurityLogAsync(context, identityUser, phoneNumber, deviceInfo, IdentitySecurityLogActionConsts.ChangePassword);

                        // After a successful change the flag is cleared and saved, and the flow
                        // falls through to issue tokens in the same request.
                        identityUser.SetShouldChangePasswordOnNextLogin(false);

                        await userManager.UpdateAsync(identityUser);
                    }
                    else
                    {
                        // Joins all identity error descriptions with commas, for example two
                        // errors become "first, second", and returns them as the error
                        // description.
                        var changePinCodeError = changePinCodeResult.Errors
                          .Select(x => x.Description)
                          .JoinAsString(", ");

                        logger.LogInformation("ChangePassword failed for username: {username}, reason: {changePinCodeResult}",
                            identityUser.UserName, changePinCodeError);

                        return Forbid($"ChangePassword failed. reason: {changePinCodeError}",
                            new AuthenticationProperties(new Dictionary<string, string>()
                            {
                                [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = changePinCodeError
                            }),
                            OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                    }
                }
                else
                {
                    logger.LogInformation("Authentication failed for username: {username}, reason: InvalidAuthenticatorCode",
                                    identityUser.UserName);

                    return Forbid($"Authentication failed. reason: InvalidAuthenticatorCode",
                        new AuthenticationProperties(new Dictionary<string, string>()
                        {
                            [OpenIddictServerAspNetCoreConstants.Properties.Error] =  OpenIddictConstants.Errors.InvalidGrant,
                            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "Invalid authenticator code!"
                        }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                }
            }
            else
            {
                logger.LogInformation("Authentication failed for username: {username}, reason: change password",
                                    identityUser.UserName);
                // 密码已到达有效期
                await SaveSecurityLogAsync(context, identityUser, phoneNumber, deviceInfo, IdentitySecurityLogActionConsts.LoginNotAllowed);
                // Returns the data the client needs for the change: the user id as 32 hex digits
                // without hyphens (Guid "N" format) and a freshly generated changePinCode token to
                // send back as change_pin_code_token.
                return Forbid("Authentication failed. reason: change password",
                    new AuthenticationProperties(new Dictionary<string, string>()
                    {
                        [OpenIddictServerAspNetCoreConstants.Properties.Error] = "pin_code_change_required",
                        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "EvreVex.Vcp.PhoneNumberLogin:6022"
                    }, new Dictionary<string, object>()
                    {
                        ["userId"] =  identityUser.Id.ToString("N"),
                        ["changePinCodeToken"] = await userManager.GenerateUserTokenAsync(identityUser,
                            TokenOptions.DefaultProvider,
                            "changePinCode")
                    }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
        }

        // Reached only when every check above has passed.
        return await SetSuccessResultAsync(context, identityUser, phoneNumber, deviceInfo, deviceGrantResult.Id);
    }

    /// <summary>
    /// Returns (true, null) when the activation manager accepts the code without throwing. Each
    /// known activation exception maps to its own reason string, and any other exception maps to
    /// General. DeactivateOtherDevices falls back to false when no options are passed.
    /// </summary>
    protected async virtual Task<(bool, string)> VerifyOtpAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IdentityUser identityUser,
        [NotNull] DeviceInfo device,
        [NotNull] string refId,
        [NotNull] string code,
        PinCodeOptions pinCodeOptions)
    {
        string reason = null;
        try
        {
            logger.LogInformation("VerifyOtp: refId {refId}, device: {@device}", refId, device);

            await GetRequiredService<IIdentityDeviceActivationManager>(context)
                .AcceptByRefIdAsync(refId, code, device.Id, pinCodeOptions?.DeactivateOtherDevices ?? false);

            return (true, reason);
        }
        catch (DeviceActivationInvalidDeviceIdException deviceEx)
        {
            reason = "InvalidDeviceId";
            logger.LogError(deviceEx, "VerifyOtp failed: refId {refId}", refId);
            logger.LogException(deviceEx);
        }
        catch (DeviceActivationInvalidInfoException deviceEx)
        {
            reason = "InvalidInfo";
            logger.LogError(deviceEx, "VerifyOtp failed: refId {refId}", refId);
            logger.LogException(deviceEx);
        }
        catch (DeviceActivationInvalidCodeException deviceEx)
        {
            reason = "InvalidCode";
            logger.LogError(deviceEx, "VerifyOtp failed: refId {refId}", refId);
            logger.LogException(deviceEx);
        }
        catch (Exception ex)
        {
            reason = "General";
            logger.LogError(ex, "VerifyOtp failed: refId {refId}", refId);
            logger.LogException(ex);
        }
        return (false, reason);
    }

    /// <summary>
    /// Delegates to the device validator. Any returned error fails the check, and the errors are
    /// wrapped in one validation exception recorded in the audit log and the warning log. full
    /// selects the stricter validation, as the validator defines it.
    /// </summary>
    protected virtual async Task<bool> ValidateDeviceInfo(
        [NotNull] ExtensionGrantContext context,
        [NotNull] DeviceInfo deviceInfo,
        bool full = true)
    {
        var validateErrors = await GetRequiredService<IIdentityDeviceValidator>(context).GetErrorsAsync(deviceInfo, full);
        if (validateErrors.Any())
        {
            var validateError = new VcpValidationException(validateErrors);
            currentAuditLogScope?.Log.Exceptions.Add(validateError);
            currentAuditLogScope?.Log.Comments.Add("ValidateDeviceInfo failed");
            logger.LogWarning(validateError, "ValidateDeviceInfo failed");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Convenience overload that rebuilds the device description from the request and returns it
    /// together with the grant result.
    /// </summary>
    protected async virtual Task<(DeviceInfo, DeviceGrantResult)> IsDeviceGrantedAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IdentityUser identityUser)
    {
        var deviceInfo = GetDeviceInfo(context);

        var deviceResult = await IsDeviceGrantedAsync(context, identityUser, deviceInfo);

        return (deviceInfo, deviceResult);
    }

    /// <summary>
    /// Checks the grant for the current device id first. Only when that result is Unauthorized,
    /// PinCode:CheckByOldId is true and the request supplied device.oldid as a string is the check
    /// repeated with the old id. The second result then replaces the first whatever it is, so a
    /// device can be authorized under its previous id.
    /// </summary>
    protected async virtual Task<DeviceGrantResult> IsDeviceGrantedAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IdentityUser identityUser,
        [NotNull] DeviceInfo deviceInfo)
    {
        var deviceChecker = GetRequiredService<IIdentityDeviceChecker>(context);

        var result = await deviceChecker.IsGrantedAsync(identityUser.Id, deviceInfo.Id, true);
        if (result.Failure == DeviceGrantFailure.Unauthorized && 
            configuration.GetValue("PinCode:CheckByOldId", false) &&
            deviceInfo.ExtraProperties.TryGetValue("OldId", out var oldId))
        {
            if(oldId is string oldIdStr)
            {
                result = await deviceChecker.IsGrantedAsync(identityUser.Id, oldIdStr, true);
            }
        }

        return result;
    }

    /// <summary>
    /// Converts activation exceptions into a result tuple with a description code instead of
    /// throwing. The catch clauses are ordered from specific to general: any BusinessException not
    /// listed above it, and any other exception, both map to the same generic code.
    /// </summary>
    protected async virtual Task<(bool, DeviceActivationInfo, string)> TryRegisterActivationDeviceAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IdentityUser identityUser,
        [NotNull] DeviceInfo deviceInfo)
    {
        try
        {
            var deviceActivation = await RegisterActivationDeviceAsync(context, identityUser, deviceInfo);

            return (true, deviceActivation, null);
        }
        catch (DeviceActivationMaxCountReachedException maxCountEx)
        {
            logger.LogException(maxCountEx);
            return (false, null, "EvreVex.Vcp.PhoneNumberLogin:6053");
        }
        catch (DeviceActivationMaxPairedUserCountReachedException maxCountEx)
        {
            logger.LogException(maxCountEx);
            return (false, null, "EvreVex.Vcp.PhoneNumberLogin:6055");
        }
        catch (DeviceActivationDisabledException disabledEx)
        {
            logger.LogException(disabledEx);
            return (false, null, "EvreVex.Vcp.PhoneNumberLogin:6052");
        }
        catch (DeviceActivationAlreadyInProcessingException inProcessEx)
        {
            logger.LogException(inProcessEx);
            return (false, null, "EvreVex.Vcp.PhoneNumberLogin:6051");
        }
        catch (BusinessException bizEx)
        {
            logger.LogException(bizEx);
            return (false, null, "EvreVex.Vcp.PhoneNumberLogin:6050");
        }
        catch (Exception ex)
        {
            logger.LogException(ex);
            return (false, null, "EvreVex.Vcp.PhoneNumberLogin:6050");
        }

    }

    /// <summary>
    /// Split out from TryRegisterActivationDeviceAsync so a derived class can change how the
    /// activation is created while keeping the exception mapping.
    /// </summary>
    protected async virtual Task<DeviceActivationInfo> RegisterActivationDeviceAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IdentityUser identityUser,
        [NotNull] DeviceInfo deviceInfo)
    {
        return await GetRequiredService<IIdentityDeviceActivationManager>(context)
                .RegisterAsync(identityUser.Id, deviceInfo);
    }

    protected virtual DeviceInfo GetDeviceInfo(
        [NotNull] ExtensionGrantContext context)
    {
        // The device fields are read straight from device.* form parameters. OtherInfo and the old
        // id go into the description without further parsing.
        var deviceId = context.Request.GetParameter("device.id").ToString();
        var deviceName = context.Request.GetParameter("device.name").ToString();
        var deviceOs = context.Request.GetParameter("device.os").ToString();
        var deviceModel = context.Request.GetParameter("device.model").ToString();
        var deviceOtherInfo = context.Request.GetParameter("device.otherinfo").ToString();
        var deviceOldId = context.Request.GetParameter("device.oldid").ToString();

        var (deviceType, deviceTypeName) = GetDeviceInfoType(context);

        var deviceInfo = new DeviceInfo
        {
            Id = deviceId,
            Name = deviceName,
            Os = deviceOs,
            Model = deviceModel,
            Type = deviceType,
            OtherInfo = deviceOtherInfo,
        };
        // The raw device.type text is kept as TypeName, so the value is still available when it
        // does not parse to a known DeviceType.
        if (!deviceTypeName.IsNullOrWhiteSpace())
        {
            deviceInfo.ExtraProperties["TypeName"] = deviceTypeName;
        }
        // OldId is the key IsDeviceGrantedAsync looks for when retrying an unauthorized device
        // under its previous id.
        if (!deviceOldId.IsNullOrWhiteSpace())
        {
            deviceInfo.ExtraProperties["OldId"] = deviceOldId;
        }

        return deviceInfo;
    }

    /// <summary>
    /// Accepts either a number or a name. Numeric text such as "3" is cast to DeviceType directly,
    /// even when no member has that value. Other text is matched against member names ignoring
    /// letter case; when that fails, Enum.TryParse assigns default(DeviceType).
    /// </summary>
    private (DeviceType, string) GetDeviceInfoType(ExtensionGrantContext context)
    {
        var deviceType = context.Request.GetParameter("device.type")?.ToString();
        var deviceTypeEnumValue = DeviceType.Unknown;
        if (int.TryParse(deviceType, out var deviceTypeValue))
        {
            deviceTypeEnumValue = (DeviceType)deviceTypeValue;
        }
        else
        {
            Enum.TryParse(deviceType, true, out deviceTypeEnumValue);
        }

        return (deviceTypeEnumValue, deviceType);
    }

    /// <summary>
    /// Builds the principal that OpenIddict turns into tokens. Existing device_id, geoloc, access
    /// token lifetime and creation date claims are kept, and each is set only when missing. amr is
    /// always set to pinc.
    /// </summary>
    protected async virtual Task<IActionResult> SetSuccessResultAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IdentityUser user,
        [NotNull] string phoneNumber,
        [NotNull] DeviceInfo device,
        [CanBeNull] Guid? deviceId)
    {
        logger.LogInformation("Credentials validated for username: {username}", user.UserName);

        var signInManager = GetRequiredService<SignInManager<IdentityUser>>(context);
        var principal = await signInManager.CreateUserPrincipalAsync(user);
        principal.SetScopes(context.Request.GetScopes());
        principal.SetResources(await GetResourcesAsync(context));
        principal.SetClaim("amr", "pinc");
        if (deviceId.HasValue && !principal.HasClaim("device_id"))
        {
            principal.SetClaim("device_id", $"{deviceId.Value}");
        }
        // 地理位置信息
        TrySetGeoLocationClaim(context, principal);
        // AccessToken 生命周期
        if (!principal.HasClaim(OpenIddictConstants.Claims.Private.AccessTokenLifetime))
        {
            principal.SetAccessTokenLifetime(await GetAccessTokenLifetimeAsync(context));
        }
        // 授权时间
        if (!principal.HasClaim(OpenIddictConstants.Claims.Private.CreationDate))
        {
            // The creation date is backdated by five seconds; for example, a sign-in at 10:00:05
            // UTC is stamped 10:00:00.
            principal.SetCreationDate(DateTimeOffset.UtcNow.AddSeconds(-5));
        }
        // Puts the user name on the request so later OpenIddict handling sees the same name as the
        // principal.
        context.Request.Username = user.UserName;

        // Must run after all claims are set, so every claim added above gets its token
        // destinations.
        await SetClaimsDestinationsAsync(context, principal);

        await SaveSecurityLogAsync(context, user, phoneNumber, device, OpenIddictSecurityLogActionConsts.LoginSucceeded);

        // 授予访问令牌
        return new Microsoft.AspNetCore.Mvc.SignInResult(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, principal);
    }

    /// <summary>
    /// A geoloc claim already on the principal wins; otherwise the value comes from the device
    /// client info provider and is added only when it is not null.
    /// </summary>
    protected virtual void TrySetGeoLocationClaim(
        ExtensionGrantContext context,
        ClaimsPrincipal principal)
    {
        if (principal.HasClaim("geoloc"))
        {
            // 外部已设置，不应该被覆盖 
            return;
        }

        var deviceClientInfoProvider =
            GetRequiredService<IDeviceClientInfoProvider>(context);

        if (deviceClientInfoProvider.LocationInfo != null)
        {
            principal.SetClaim("geoloc", deviceClientInfoProvider.LocationInfo);
        }
    }

    /// <summary>
    /// The setting is read in seconds and defaults to 300 when unset, which gives a five-minute
    /// token; a stored 900 would give fifteen minutes.
    /// </summary>
    protected async virtual Task<TimeSpan> GetAccessTokenLifetimeAsync(
        ExtensionGrantContext context)
    {
        return TimeSpan.FromSeconds(await GetRequiredService<ISettingProvider>(context).GetAsync("EvreVex.Vcp.PhoneNumberLogin.AccessTokenLifetimeSeconds", defaultValue: 5 * 60));
    }

    protected async virtual Task SetClaimsDestinationsAsync(
        ExtensionGrantContext context,
        ClaimsPrincipal principal)
    {
        await GetRequiredService<VcpOpenIddictClaimsPrincipalManager>(context).HandleAsync(context.Request, principal);
    }

    /// <summary>
    /// With no requested scopes it returns an empty list without asking the scope manager.
    /// Otherwise it collects every resource the scope manager lists for those scopes.
    /// </summary>
    protected async virtual Task<IEnumerable<string>> GetResourcesAsync(
        ExtensionGrantContext context)
    {
        var scopes = context.Request.GetScopes();
        var resources = new List<string>();

        if (!scopes.Any())
        {
            return resources;
        }

        await foreach (var resource in GetRequiredService<IOpenIddictScopeManager>(context).ListResourcesAsync(scopes))
        {
            resources.Add(resource);
        }

        return resources;
    }

    /// <summary>
    /// Writes one OpenIddict security log entry per call. The user and device may be null for
    /// failures before they are known. The configurator runs after the standard properties, so
    /// callers can add extra ones such as the OTP failure reason.
    /// </summary>
    protected async virtual Task SaveSecurityLogAsync(
        [NotNull] ExtensionGrantContext context,
        [CanBeNull] IdentityUser user,
        [NotNull] string phoneNumber,
        [CanBeNull] DeviceInfo device,
        [NotNull] string action,
        [CanBeNull] Action<IdentitySecurityLogContext> configurator = null)
    {
        var identitySecurityLogContext = new IdentitySecurityLogContext
        {
            Identity = OpenIddictSecurityLogIdentityConsts.OpenIddict,
            Action = action,
            UserName = user?.UserName,
            ClientId = await FindClientIdAsync(context)
        };

        identitySecurityLogContext
            .WithProperty("GrantType", Name)
            .WithProperty("PhoneNumber", phoneNumber);

        if (device != null)
        {
            identitySecurityLogContext
                .WithProperty("Device", device);
        }

        configurator?.Invoke(identitySecurityLogContext);

        await GetRequiredService<IdentitySecurityLogManager>(context)
            .SaveAsync(identitySecurityLogContext);
    }

    /// <summary>
    /// Resolves from the current request's service provider. GetRequiredService throws when the
    /// type is not registered, so a missing registration fails the request.
    /// </summary>
    protected virtual T GetRequiredService<T>(ExtensionGrantContext context)
        where T : notnull
    {
        return context.HttpContext.RequestServices.GetRequiredService<T>();
    }

    /// <summary>
    /// Returns the client id from the request as it stands; the client is not looked up.
    /// </summary>
    protected virtual Task<string> FindClientIdAsync(ExtensionGrantContext context)
    {
        return Task.FromResult(context.Request.ClientId);
    }

    /// <summary>
    /// The HMAC content is ClientId, ClientSecret, the user's stored phone number and the PIN
    /// joined with no separators; for example, client "c", secret "s", phone "5" and PIN "1" give
    /// "cs51". A non-empty otpCode replaces the stored PIN. The validator also receives the HTTP
    /// method, path and query string.
    /// </summary>
    protected async virtual Task<bool> CheckHmacAsync(
        [NotNull] ExtensionGrantContext context,
        [NotNull] IPasswordHasher<IdentityUser> passwordHasher,
        [NotNull] IdentityUser user,
        [NotNull] string hmac,
        [CanBeNull] string otpCode)
    {
        var pinCodeStore = GetRequiredService<IdentityUserPinCodeStore>(context);

        var pinCode = otpCode.IsNullOrWhiteSpace() ? 
            await pinCodeStore.GetPinCodeAsync(user) :
            otpCode;

        var content = context.Request.ClientId + context.Request.ClientSecret + user.PhoneNumber + pinCode;

        var hmacValidResult = await GetRequiredService<IHmacValidator>(context)
            .ValidateAsync(hmac, content, context.HttpContext.Request.Method, context.HttpContext.Request.Path, context.HttpContext.Request.QueryString.Value);

        return hmacValidResult.IsSuccess();
    }

    /// <summary>
    /// Same resource collection as the context-based overload, but with the scopes and scope
    /// manager passed in by the caller.
    /// </summary>
    protected async virtual Task<IEnumerable<string>> GetResourcesAsync(ImmutableArray<string> scopes, IOpenIddictScopeManager scopeManager)
    {
        var resources = new List<string>();
        if (!scopes.Any())
        {
            return resources;
        }
        await foreach (var resource in scopeManager.ListResourcesAsync(scopes))
        {
            resources.Add(resource);
        }

        return resources;
    }

    /// <summary>
    /// Adds the reason to the audit log as a comment, then returns a ForbidResult for the given
    /// schemes; the Error and ErrorDescription properties become the error response sent to the
    /// client.
    /// </summary>
    public virtual ForbidResult Forbid(string comment, AuthenticationProperties properties, params string[] authenticationSchemes)
    {
        currentAuditLogScope.AddComment(comment);

        return new ForbidResult(authenticationSchemes.ToList(), properties);
    }
}
