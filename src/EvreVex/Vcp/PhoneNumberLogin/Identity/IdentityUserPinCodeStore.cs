/*
 * Stores each user's PIN code through the user manager as an authentication token whose provider
 * and name are both PinCode, so it sits beside the user's other tokens.
 */
using System.Threading.Tasks;
using Ixtetor.Vcp.Identity;
using Microsoft.AspNetCore.Identity;
using IdentityUser = Ixtetor.Vcp.Identity.IdentityUser;

namespace EvreVex.Vcp.PhoneNumberLogin.Identity;

/// <summary>Keeps each user's PIN code as an authentication token of the user manager's store.</summary>
public class IdentityUserPinCodeStore(IdentityUserManager userManager)
{
    private const string LoginProvider = "PinCode";
    private const string TokenName = "PinCode";

    public virtual Task<string> GetPinCodeAsync(IdentityUser user)
    {
        return userManager.GetAuthenticationTokenAsync(user, LoginProvider, TokenName);
    }

    public virtual Task<IdentityResult> SetPinCodeAsync(IdentityUser user, string pinCode)
    {
        return userManager.SetAuthenticationTokenAsync(user, LoginProvider, TokenName, pinCode);
    }

    public virtual async Task<bool> CheckPinCodeAsync(IdentityUser user, string pinCode)
    {
        var current = await GetPinCodeAsync(user);
        // A user with no stored PIN code never matches, even when the given code is null.
        return current != null && current == pinCode;
    }
}
