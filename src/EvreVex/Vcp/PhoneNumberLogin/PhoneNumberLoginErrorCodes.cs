/*
 * Builds and strips the module's prefixed error codes.
 */
using Ixtetor.Vcp.IdentityDevice.Devices;

namespace EvreVex.Vcp.PhoneNumberLogin;

public static class PhoneNumberLoginErrorCodes
{
    public const string Prefix = "EvreVex.Vcp.PhoneNumberLogin:";

    public static string RemovePrefix(string code)
    {
        // For example, Prefix + 6013 becomes 6013, and a code without the prefix comes back
        // unchanged.
        return code.StartsWith(Prefix) ? code.Substring(Prefix.Length) : code;
    }

    public static string GetDeviceGrantFailure(DeviceGrantFailure failure)
    {
        // Every failure other than LockedOut, None included, maps to 6014.
        return failure == DeviceGrantFailure.LockedOut ? Prefix + "6016:01" : Prefix + "6014";
    }
}
