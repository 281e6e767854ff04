// Stand-in for the Ixtetor.Vcp framework's settings, which no registry serves: a setting is read from the
// configuration key Settings:<name>.
using Microsoft.Extensions.Configuration;

namespace Ixtetor.Vcp.Settings;

public interface ISettingProvider
{
    Task<T> GetAsync<T>(string name, T defaultValue = default);
}

public class ConfigurationSettingProvider(IConfiguration configuration) : ISettingProvider
{
    public Task<T> GetAsync<T>(string name, T defaultValue = default) =>
        Task.FromResult(configuration.GetSection("Settings").GetValue(name, defaultValue));
}
