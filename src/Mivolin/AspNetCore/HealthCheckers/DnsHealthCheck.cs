/*
 * Resolves the configured host name and reports healthy when at least one IPv4 address comes back,
 * or reports the registration's failure status otherwise.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;

namespace Mivolin.AspNetCore.HealthCheckers;
public class DnsHealthCheck : IHealthCheck
{
    private readonly IOptions<DnsHealthCheckOptions> options;

    public DnsHealthCheck(IOptions<DnsHealthCheckOptions> options)
    {
        this.options = options;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {

        // An empty Host, which is the option default, reports healthy with "Skipped" rather than
        // failing.
        if (string.IsNullOrEmpty(options.Value.Host))
        {
            return HealthCheckResult.Healthy("Skipped");
        }

        try
        {
            var lookupAddr = (await Dns.GetHostAddressesAsync(options.Value.Host))
                .Where(t => t.AddressFamily == AddressFamily.InterNetwork)
                .Select(t => t.ToString())
                .ToList();
            if (lookupAddr.Any())
            {
                return HealthCheckResult.Healthy("Ok!");
            }
            return new HealthCheckResult(context.Registration.FailureStatus, $"Can't resolve '{options.Value.Host}'");
        }
        catch (Exception ex)
        {
            // Lookup errors become the failure status, carrying the exception message and the
            // exception itself.
            return new HealthCheckResult(context.Registration.FailureStatus, ex.Message, ex);
        }
    }
}
