namespace EvreVex.Vcp.PhoneNumberLogin;

public class PinCodeOptions
{
    /// <summary>A wrong PIN code also counts as a failed access of the user, besides of the device.</summary>
    public bool IncrementUserAccessFailed { get; set; }

    /// <summary>Activating a device takes the user's grant from the user's other devices.</summary>
    public bool DeactivateOtherDevices { get; set; }
}
