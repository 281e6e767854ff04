/*
 * Changes a PIN code in order: the current code must match the stored one, then the new code may
 * pass every password validator of the user manager, and only then is it written through the PIN
 * code store. Each failure returns as an IdentityResult.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Vcp.Identity;
using Microsoft.AspNetCore.Identity;

namespace EvreVex.Vcp.PhoneNumberLogin.Identity;

public class UserPinCodeManager(IdentityUserManager userManager, IdentityUserPinCodeStore pinCodeStore) : IUserPinCodeManager
{
    public virtual async Task<IdentityResult> ChangePinCodeAsync(Guid userId, string currentPinCode, string newPinCode, bool validatePinCode)
    {
        var user = await userManager.FindByIdAsync(userId.ToString());
        // Checking first means a wrong current code is reported even when the new code would also
        // fail validation.
        if (!await pinCodeStore.CheckPinCodeAsync(user, currentPinCode))
        {
            return IdentityResult.Failed(new IdentityError
            {
                Code = "PinCodeMismatch",
                Description = PhoneNumberLoginErrorCodes.Prefix + "6013"
            });
        }

        if (validatePinCode)
        {
            foreach (var validator in userManager.PasswordValidators)
            {
                // The first failing validator's result is returned, so errors from later
                // validators are not reported.
                var result = await validator.ValidateAsync(userManager, user, newPinCode);
                if (!result.Succeeded)
                {
                    return result;
                }
            }
        }

        return await pinCodeStore.SetPinCodeAsync(user, newPinCode);
    }
}
