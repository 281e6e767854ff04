// Stand-in for the IdentityDevice module's client info, which no registry serves: the location comes from a
// request header.
using Microsoft.AspNetCore.Http;

namespace Ixtetor.Vcp.IdentityDevice.DeviceClientInfo;

public interface IDeviceClientInfoProvider
{
    string LocationInfo { get; }
}

public class HeaderDeviceClientInfoProvider(IHttpContextAccessor httpContextAccessor) : IDeviceClientInfoProvider
{
    public const string LocationHeader = "X-Device-Location";

    public string LocationInfo => httpContextAccessor.HttpContext?.Request.Headers[LocationHeader].FirstOrDefault();
}
