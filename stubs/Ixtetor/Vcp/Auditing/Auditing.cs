// Stand-in for the Ixtetor.Vcp framework's auditing, which no registry serves: UseAuditing opens an audit log
// scope for each request and writes the finished audit log to the logger.
using Ixtetor.Vcp.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Vcp.Auditing;

public class AuditLogInfo : IHasExtraProperties
{
    public string ClientId { get; set; }
    public string UserName { get; set; }
    public List<string> Comments { get; } = new();
    public List<Exception> Exceptions { get; } = new();
    public Dictionary<string, object> ExtraProperties { get; } = new();
}

public interface IAuditLogScope
{
    AuditLogInfo Log { get; }
}

public interface IAuditingManager
{
    IAuditLogScope Current { get; }
}

public class AuditingManager : IAuditingManager
{
    private record AuditLogScope(AuditLogInfo Log) : IAuditLogScope;

    private readonly AsyncLocal<IAuditLogScope> current = new();

    public IAuditLogScope Current => current.Value;

    public IAuditLogScope BeginScope() => current.Value = new AuditLogScope(new AuditLogInfo());
}

public static class AuditingApplicationBuilderExtensions
{
    public static IApplicationBuilder UseAuditing(this IApplicationBuilder app) => app.Use(async (http, next) =>
    {
        var log = ((AuditingManager)http.RequestServices.GetRequiredService<IAuditingManager>()).BeginScope().Log;
        try
        {
            await next(http);
        }
        catch (Exception ex)
        {
            log.Exceptions.Add(ex);
            throw;
        }
        finally
        {
            http.RequestServices.GetRequiredService<ILogger<AuditingManager>>().LogInformation(
                "Audit log: {Method} {Path} client: {ClientId}, user: {UserName}, comments: {Comments}, properties: {Properties}, exceptions: {Exceptions}",
                http.Request.Method, http.Request.Path, log.ClientId, log.UserName, log.Comments, log.ExtraProperties,
                log.Exceptions.Select(e => e.Message));
        }
    });
}
