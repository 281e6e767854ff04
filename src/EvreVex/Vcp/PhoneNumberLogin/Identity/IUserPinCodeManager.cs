using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;

namespace EvreVex.Vcp.PhoneNumberLogin.Identity;

public interface IUserPinCodeManager
{
    /// <summary>Checks the current PIN code, then stores the new one; <paramref name="validatePinCode"/> runs the user manager's password validators on it first.</summary>
    Task<IdentityResult> ChangePinCodeAsync(Guid userId, string currentPinCode, string newPinCode, bool validatePinCode);
}
