namespace EvreVex.Vcp.PhoneNumberLogin;

public static class PhoneNumberLoginConsts
{
    /// <summary>The security log actions of the PIN code grant.</summary>
    public static class Actions
    {
        public const string DeviceLockout = "DeviceLockout";
        public const string CheckPinCodeFailed = "CheckPinCodeFailed";
        public const string VerifyOtpFailed = "VerifyOtpFailed";
    }
}
