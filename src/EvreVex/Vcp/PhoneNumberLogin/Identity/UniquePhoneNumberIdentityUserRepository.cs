/*
 * Looks users up by confirmed phone number, querying the user manager's Users directly.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Identity;
using IdentityUser = Ixtetor.Vcp.Identity.IdentityUser;

namespace EvreVex.Vcp.PhoneNumberLogin.Identity;

public class UniquePhoneNumberIdentityUserRepository(IdentityUserManager userManager) : IUniquePhoneNumberIdentityUserRepository
{
    public virtual Task<IdentityUser> FindByConfirmedPhoneNumberAsync(string phoneNumber)
    {
        // SingleOrDefault gives null when no user matches and throws when two confirmed users
        // share the number, so lookups rely on confirmed numbers being unique.
        return Task.FromResult(userManager.Users.SingleOrDefault(u => u.PhoneNumber == phoneNumber && u.PhoneNumberConfirmed));
    }

    public virtual async Task<IdentityUser> GetByConfirmedPhoneNumberAsync(string phoneNumber, bool includeDetails = true)
    {
        // No match becomes a BusinessException whose code is Prefix followed by 6013.
        return await FindByConfirmedPhoneNumberAsync(phoneNumber)
               ?? throw new BusinessException(PhoneNumberLoginErrorCodes.Prefix + "6013", $"phone number '{phoneNumber}' not registered");
    }
}
