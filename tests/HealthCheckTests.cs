/*
 * Each test starts a separate in-memory test-server app whose DNS host, TCP/IP address and port
 * settings come from in-memory configuration. Tests then either call the /health/ready or
 * /health/live endpoint through the test client, or run one named check directly through
 * HealthCheckService. CheckAsync disposes its app before the returned entry is examined, and
 * AssertCheckAsync compares that entry's status and description. Loopback listeners supply ports
 * that accept connections, and ClosedPort supplies one where connections should fail.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Mivolin.AspNetCore.HealthCheckers.Tests;
public class HealthCheckTests
{
    /// <summary>
    /// The .invalid top-level domain is reserved and never resolves, so a DNS lookup of this name
    /// is expected to fail.
    /// </summary>
    private const string UnresolvableHost = "nohost.invalid";

    [Fact]
    public async Task ReadyIgnoresFailingNetworkChecks()
    {
        // Both the DNS and TCP settings would fail here, yet the readiness endpoint is still
        // expected to answer 200 Healthy.
        await using var app = await StartAsync(UnresolvableHost, "127.0.0.1", ClosedPort());
        var response = await app.GetTestClient().GetAsync("/health/ready");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LiveRunsNetworkChecks()
    {
        // The listener stays open until the end of the test, so connections to this port succeed
        // for the healthy app.
        using var listener = Listen();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        await using var healthy = await StartAsync("localhost", "127.0.0.1", port);
        var response = await healthy.GetTestClient().GetAsync("/health/live");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());

        // The host still resolves, but the port is closed, so only the TCP check fails; that one
        // failure is expected to turn the live endpoint into 503 Unhealthy.
        await using var failing = await StartAsync("localhost", "127.0.0.1", ClosedPort());
        response = await failing.GetTestClient().GetAsync("/health/live");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("Unhealthy", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DnsCheck()
    {
        // An empty host is expected to skip the lookup and still report Healthy with the
        // description "Skipped".
        await AssertCheckAsync("dns", HealthStatus.Healthy, "Skipped", host: "");
        await AssertCheckAsync("dns", HealthStatus.Healthy, "Ok!", host: "localhost");
        // An address literal is expected to be reported as unresolvable rather than accepted.
        await AssertCheckAsync("dns", HealthStatus.Unhealthy, "Can't resolve '::1'", host: "::1");

        var failed = await CheckAsync("dns", host: UnresolvableHost);
        Assert.Equal(HealthStatus.Unhealthy, failed.Status);
        Assert.IsType<SocketException>(failed.Exception);
        // On a lookup failure, the entry's description is expected to carry the exception message
        // unchanged.
        Assert.Equal(failed.Exception.Message, failed.Description);
    }

    [Fact]
    public async Task TcpIpCheck()
    {
        using var listener = Listen();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Either an empty address or port 0 is enough for the TCP check to be skipped.
        await AssertCheckAsync("tcpip", HealthStatus.Healthy, "Skipped", ipAddress: "", port: port);
        await AssertCheckAsync("tcpip", HealthStatus.Healthy, "Skipped", ipAddress: "127.0.0.1", port: 0);
        await AssertCheckAsync("tcpip", HealthStatus.Healthy, "Ok!", ipAddress: "127.0.0.1", port: port);
        // A host name is not accepted where an IP address is required.
        await AssertCheckAsync("tcpip", HealthStatus.Unhealthy, "Can't parse ip address: localhost", ipAddress: "localhost", port: port);

        var failed = await CheckAsync("tcpip", ipAddress: "127.0.0.1", port: ClosedPort());
        Assert.Equal(HealthStatus.Unhealthy, failed.Status);
        Assert.IsType<SocketException>(failed.Exception);
        Assert.Equal(failed.Exception.Message, failed.Description);
    }

    private static async Task<WebApplication> StartAsync(string host, string ipAddress, int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // In-memory configuration holds strings only, so the port is converted with ToString.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["HealthChecks:Dns:Host"] = host,
            ["HealthChecks:TcpIp:IpAddress"] = ipAddress,
            ["HealthChecks:TcpIp:Port"] = port.ToString()
        });
        builder.Services.AddHealthChecks().AddMivolinHealthCheck(builder.Configuration);
        var app = builder.Build();
        app.MapMivolinHealthChecks();
        // The app must be started before its test client or its health check service can be used.
        await app.StartAsync();
        return app;
    }

    private static async Task<HealthReportEntry> CheckAsync(string name, string host = "", string ipAddress = "", int port = 0)
    {
        // The app is disposed when this method returns, so only the already-produced report entry
        // is used afterwards.
        await using var app = await StartAsync(host, ipAddress, port);
        // The predicate runs only the named check, so a failure in the other check cannot affect
        // this entry.
        var report = await app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync(check => check.Name == name);
        return report.Entries[name];
    }

    private static async Task AssertCheckAsync(string name, HealthStatus status, string description, string host = "", string ipAddress = "", int port = 0)
    {
        var entry = await CheckAsync(name, host, ipAddress, port);
        Assert.Equal(status, entry.Status);
        Assert.Equal(description, entry.Description);
    }

    private static TcpListener Listen()
    {
        // Port 0 lets the operating system pick a free port; callers read the chosen port from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    // A port that was free a moment ago and has nothing listening on it now.
    private static int ClosedPort()
    {
        using var listener = Listen();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
