namespace EvreVex.Vcp.PhoneNumberLogin.Localization;

/// <summary>The texts of the error codes, in PhoneNumberLoginResource.resx beside this file.</summary>
public class PhoneNumberLoginResource
{
}
