// Stand-in for the core of the Ixtetor.Vcp framework, which no registry serves: only the members this project calls.
using Microsoft.Extensions.Logging;

namespace Ixtetor.Vcp;

public class BusinessException(string code = null, string message = null) : Exception(message ?? code)
{
    public string Code { get; } = code;
}

public static class VcpStringExtensions
{
    public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

    public static string JoinAsString(this IEnumerable<string> source, string separator) => string.Join(separator, source);
}

public static class VcpLoggerExtensions
{
    public static void LogException(this ILogger logger, Exception exception) => logger.LogError(exception, "{Message}", exception.Message);
}
