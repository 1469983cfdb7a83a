/*
 * Bound from HealthChecks:TcpIp; port 0 or an empty IpAddress skips the check.
 */
namespace Mivolin.AspNetCore.HealthCheckers;
public class TcpIpHealthCheckOptions
{
    public int Port { get; set; }

    public string IpAddress { get; set; } = "";
}
