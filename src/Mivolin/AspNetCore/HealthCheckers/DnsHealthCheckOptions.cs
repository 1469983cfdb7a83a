/*
 * Bound from HealthChecks:Dns; leaving Host empty skips the check.
 */
namespace Mivolin.AspNetCore.HealthCheckers;
public class DnsHealthCheckOptions
{
    public string Host { get; set; } = string.Empty;
}
