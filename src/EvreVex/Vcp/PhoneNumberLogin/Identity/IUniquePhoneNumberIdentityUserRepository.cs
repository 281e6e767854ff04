using System.Threading.Tasks;
using IdentityUser = Ixtetor.Vcp.Identity.IdentityUser;

namespace EvreVex.Vcp.PhoneNumberLogin.Identity;

/// <summary>Finds the one user whose phone number is the given one and confirmed.</summary>
public interface IUniquePhoneNumberIdentityUserRepository
{
    Task<IdentityUser> FindByConfirmedPhoneNumberAsync(string phoneNumber);

    /// <summary>Like <see cref="FindByConfirmedPhoneNumberAsync"/>, but throws when there is no such user.</summary>
    Task<IdentityUser> GetByConfirmedPhoneNumberAsync(string phoneNumber, bool includeDetails = true);
}
