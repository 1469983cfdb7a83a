/*
 * Registers and exposes the application's health checks. AddMivolinHealthCheck adds three checks:
 * an always-healthy "default" check tagged "ready", and a DNS check and a TCP/IP check, both
 * tagged "network", whose options are bound from the HealthChecks:Dns and HealthChecks:TcpIp
 * configuration sections. MapMivolinHealthChecks then routes /health/ready to the "ready"-tagged
 * checks and /health/live to every registered check.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Primitives;
using Mivolin.AspNetCore.HealthCheckers;

namespace Microsoft.Extensions.DependencyInjection;
public static class DependencyInjection
{
    public static IHealthChecksBuilder AddMivolinHealthCheck(this IHealthChecksBuilder builder, IConfiguration configuration)
    {
        return builder.AddCheck("default", () => HealthCheckResult.Healthy(), new[] { "ready" })
                      .AddDnsCheck(options => configuration.GetSection("HealthChecks:Dns").Bind(options), new[] { "network" })
                      .AddTcpIpCheck(options => configuration.GetSection("HealthChecks:TcpIp").Bind(options), new[] { "network" });
    }

    public static void MapMivolinHealthChecks(this IEndpointRouteBuilder endpoints)
    {

        endpoints.MapHealthChecks("/health/ready", new HealthCheckOptions
        {
            Predicate = (check) => check.Tags.Contains("ready")
        });
        endpoints.MapHealthChecks("/health/live", new HealthCheckOptions()
        {
            Predicate = _ => true
        });
    }

    public static IHealthChecksBuilder AddDnsCheck(this IHealthChecksBuilder builder, Action<DnsHealthCheckOptions> config, IEnumerable<string> tags)
    {
        builder.Services.Configure(config);
        // The failure status given here is what the check reads back from
        // context.Registration.FailureStatus when it fails.
        return builder.AddCheck<DnsHealthCheck>("dns", HealthStatus.Unhealthy, tags);
    }

    public static IHealthChecksBuilder AddTcpIpCheck(this IHealthChecksBuilder builder, Action<TcpIpHealthCheckOptions> config, IEnumerable<string> tags)
    {
        builder.Services.Configure(config);
        return builder.AddCheck<TcpIpHealthCheck>("tcpip", HealthStatus.Unhealthy, tags);
    }
}
