/*
 * Opens a TCP connection to the configured IP address and port, reporting healthy if the
 * connection succeeds and the registration's failure status otherwise.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;

namespace Mivolin.AspNetCore.HealthCheckers;
public class TcpIpHealthCheck : IHealthCheck
{
    private readonly IOptions<TcpIpHealthCheckOptions> options;

    public TcpIpHealthCheck(IOptions<TcpIpHealthCheckOptions> options)
    {
        this.options = options;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Both an address and a nonzero port are required; if either is missing, the check reports
        // healthy with "Skipped".
        if (string.IsNullOrEmpty(options.Value.IpAddress) || options.Value.Port == 0)
        {
            return HealthCheckResult.Healthy("Skipped");
        }

        try
        {
            // Only a literal IP address is accepted here and no name lookup is done, so a value
            // such as a host name falls through to the parse-failure result.
            if (IPAddress.TryParse(options.Value.IpAddress, out IPAddress detectedIpAddress))
            {
                using var client = new TcpClient();
                await client.ConnectAsync(detectedIpAddress, options.Value.Port);
                client.Close();
                return HealthCheckResult.Healthy("Ok!");
            }
            return new HealthCheckResult(context.Registration.FailureStatus, $"Can't parse ip address: {options.Value.IpAddress}");
        }
        catch (Exception ex)
        {
            // A refused or unreachable connection throws, and the exception's message is reported
            // with the failure status.
            return new HealthCheckResult(context.Registration.FailureStatus, ex.Message, ex);

        }

    }
}
