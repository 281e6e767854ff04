// Stand-in for the devices of the IdentityDevice module of the Ixtetor.Vcp framework, which no registry serves:
// one in-memory singleton validates devices, counts their failed logins, grants them to users and activates them
// by a one-time password that it "sends" to the log.
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Ixtetor.Vcp.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtetor.Vcp.IdentityDevice.Devices;

public enum DeviceType
{
    Unknown = 0,
    Android = 1,
    Ios = 2,
    Windows = 3,
    MacOs = 4,
    Web = 5
}

public class DeviceInfo : IHasExtraProperties
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Os { get; set; }
    public string Model { get; set; }
    public DeviceType Type { get; set; }
    public string OtherInfo { get; set; }
    public Dictionary<string, object> ExtraProperties { get; } = new();
}

public enum DeviceGrantFailure
{
    None = 0,
    Unauthorized = 1,
    LockedOut = 2
}

public class DeviceGrantResult(DeviceGrantFailure failure, Guid? id = null)
{
    public bool Succeeded => Failure == DeviceGrantFailure.None;
    public DeviceGrantFailure Failure { get; } = failure;
    /// <summary>The id of the granted device.</summary>
    public Guid? Id { get; } = id;

    public string ToIdentitySecurityLogAction() => "Device" + Failure;
}

public class DeviceActivationInfo
{
    public string RefId { get; init; }
    public Guid UserId { get; init; }
    public string DeviceId { get; init; }
    public DateTimeOffset ExpirationTime { get; init; }
}

public class DeviceActivationDisabledException() : BusinessException("IdentityDevice:ActivationDisabled", "Device activation is disabled.");

public class DeviceActivationAlreadyInProcessingException() : BusinessException("IdentityDevice:AlreadyInProcessing", "An activation of this device is in processing.");

public class DeviceActivationMaxCountReachedException() : BusinessException("IdentityDevice:MaxCountReached", "The user has the most devices allowed.");

public class DeviceActivationMaxPairedUserCountReachedException() : BusinessException("IdentityDevice:MaxPairedUserCountReached", "The device has the most users allowed.");

public class DeviceActivationInvalidInfoException() : BusinessException("IdentityDevice:InvalidInfo", "The activation is unknown or expired.");

public class DeviceActivationInvalidDeviceIdException() : BusinessException("IdentityDevice:InvalidDeviceId", "The activation is for another device.");

public class DeviceActivationInvalidCodeException() : BusinessException("IdentityDevice:InvalidCode", "The one-time password is wrong.");

public interface IIdentityDeviceValidator
{
    Task<IList<ValidationResult>> GetErrorsAsync(DeviceInfo deviceInfo, bool full = true);
}

public interface IIdentityDeviceManager
{
    Task<bool> IsLockedOutAsync(Guid? userId, string deviceId);

    Task AccessFailedAsync(Guid? userId, string deviceId);
}

public interface IIdentityDeviceChecker
{
    Task<DeviceGrantResult> IsGrantedAsync(Guid userId, string deviceId, bool checkLockout);
}

public interface IIdentityDeviceActivationManager
{
    Task<DeviceActivationInfo> RegisterAsync(Guid userId, DeviceInfo deviceInfo);

    Task AcceptByRefIdAsync(string refId, string code, string deviceId, bool deactivateOtherDevices);
}

public class InMemoryIdentityDeviceManager(IOptions<IdentityDeviceOptions> options, ILogger<InMemoryIdentityDeviceManager> logger)
    : IIdentityDeviceValidator, IIdentityDeviceManager, IIdentityDeviceChecker, IIdentityDeviceActivationManager
{
    private class Device
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int AccessFailedCount { get; set; }
        public DateTimeOffset? LockoutEnd { get; set; }
        public HashSet<Guid> UserIds { get; } = new();
    }

    private record Activation(DeviceActivationInfo Info, string Code);

    private readonly Dictionary<string, Device> devices = new();
    private readonly Dictionary<string, Activation> activations = new();

    private IdentityDeviceOptions Options => options.Value;

    public Task<IList<ValidationResult>> GetErrorsAsync(DeviceInfo deviceInfo, bool full = true)
    {
        IList<ValidationResult> errors = new List<ValidationResult>();
        void Require(bool valid, string member)
        {
            if (!valid)
            {
                errors.Add(new ValidationResult($"The device's {member} is missing or unknown.", [member]));
            }
        }

        Require(!string.IsNullOrWhiteSpace(deviceInfo.Id), nameof(DeviceInfo.Id));
        if (full)
        {
            Require(!string.IsNullOrWhiteSpace(deviceInfo.Name), nameof(DeviceInfo.Name));
            Require(!string.IsNullOrWhiteSpace(deviceInfo.Os), nameof(DeviceInfo.Os));
            Require(!string.IsNullOrWhiteSpace(deviceInfo.Model), nameof(DeviceInfo.Model));
            Require(deviceInfo.Type != DeviceType.Unknown && Enum.IsDefined(deviceInfo.Type), nameof(DeviceInfo.Type));
        }

        return Task.FromResult(errors);
    }

    public Task<bool> IsLockedOutAsync(Guid? userId, string deviceId)
    {
        lock (devices)
        {
            return Task.FromResult(IsLockedOut(GetDevice(deviceId)));
        }
    }

    public Task AccessFailedAsync(Guid? userId, string deviceId)
    {
        lock (devices)
        {
            var device = GetDevice(deviceId);
            if (++device.AccessFailedCount >= Options.MaxFailedAccessAttempts)
            {
                device.AccessFailedCount = 0;
                device.LockoutEnd = DateTimeOffset.UtcNow + Options.LockoutDuration;
                logger.LogInformation("Device {DeviceId} is locked out until {LockoutEnd}", deviceId, device.LockoutEnd);
            }
        }

        return Task.CompletedTask;
    }

    public Task<DeviceGrantResult> IsGrantedAsync(Guid userId, string deviceId, bool checkLockout)
    {
        lock (devices)
        {
            var device = GetDevice(deviceId);
            if (checkLockout && IsLockedOut(device))
            {
                return Task.FromResult(new DeviceGrantResult(DeviceGrantFailure.LockedOut));
            }

            return Task.FromResult(device.UserIds.Contains(userId)
                ? new DeviceGrantResult(DeviceGrantFailure.None, device.Id)
                : new DeviceGrantResult(DeviceGrantFailure.Unauthorized));
        }
    }

    public Task<DeviceActivationInfo> RegisterAsync(Guid userId, DeviceInfo deviceInfo)
    {
        lock (devices)
        {
            var now = DateTimeOffset.UtcNow;
            if (!Options.ActivationEnabled)
            {
                throw new DeviceActivationDisabledException();
            }

            if (activations.Values.Any(a => a.Info.UserId == userId && a.Info.DeviceId == deviceInfo.Id && a.Info.ExpirationTime > now))
            {
                throw new DeviceActivationAlreadyInProcessingException();
            }

            if (devices.Values.Count(d => d.UserIds.Contains(userId)) >= Options.MaxDeviceCount)
            {
                throw new DeviceActivationMaxCountReachedException();
            }

            if (GetDevice(deviceInfo.Id).UserIds.Count >= Options.MaxPairedUserCount)
            {
                throw new DeviceActivationMaxPairedUserCountReachedException();
            }

            var info = new DeviceActivationInfo
            {
                RefId = Guid.NewGuid().ToString("N"),
                UserId = userId,
                DeviceId = deviceInfo.Id,
                ExpirationTime = now + Options.ActivationLifetime
            };
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            activations[info.RefId] = new Activation(info, code);
            logger.LogInformation("Device activation {RefId}: one-time password {Code} sent to user {UserId} for device {DeviceId}",
                info.RefId, code, userId, deviceInfo.Id);
            return Task.FromResult(info);
        }
    }

    public Task AcceptByRefIdAsync(string refId, string code, string deviceId, bool deactivateOtherDevices)
    {
        lock (devices)
        {
            if (!activations.TryGetValue(refId, out var activation) || activation.Info.ExpirationTime <= DateTimeOffset.UtcNow)
            {
                throw new DeviceActivationInvalidInfoException();
            }

            if (activation.Info.DeviceId != deviceId)
            {
                throw new DeviceActivationInvalidDeviceIdException();
            }

            if (activation.Code != code)
            {
                throw new DeviceActivationInvalidCodeException();
            }

            activations.Remove(refId);
            if (deactivateOtherDevices)
            {
                foreach (var device in devices.Values)
                {
                    device.UserIds.Remove(activation.Info.UserId);
                }
            }

            GetDevice(deviceId).UserIds.Add(activation.Info.UserId);
        }

        return Task.CompletedTask;
    }

    private Device GetDevice(string deviceId) => devices.TryGetValue(deviceId, out var device) ? device : devices[deviceId] = new Device();

    private static bool IsLockedOut(Device device) => device.LockoutEnd > DateTimeOffset.UtcNow;
}
