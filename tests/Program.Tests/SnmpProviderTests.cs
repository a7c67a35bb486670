using System.Net;
using Core.Network;
using Microsoft.Extensions.Logging.Abstractions;

namespace Program.Tests;

/// <summary>Against Debian's snmpd on 127.0.0.1:161, community public (.ci/run starts it).</summary>
public class SnmpProviderTests
{
    private const string SysDescr = "1.3.6.1.2.1.1.1.0";
    private const string SysServices = "1.3.6.1.2.1.1.7.0";
    private const string SysOrLastChange = "1.3.6.1.2.1.1.8.0";
    private const string PrinterLifeCount = "1.3.6.1.2.1.43.10.2.1.4.1.1";

    [Fact]
    public async Task GetCounters_SumsEachCountersValues_NonNumberGivesMinusOne_ErrorOrNoAnswerOrUnknownModelGivesNull()
    {
        // A counter file written for this test only, listing one model that snmpd can answer in
        // full and one it cannot.
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, $$"""
            {
              "Agent": [ { "name": "total", "snmp": [ "{{SysServices}}", "{{SysOrLastChange}}" ] }, { "name": "text", "snmp": [ "{{SysDescr}}" ] } ],
              "Printer": [ { "name": "pages", "snmp": [ "{{SysServices}}", "{{PrinterLifeCount}}" ] } ]
            }
            """);
        var provider = new SnmpProvider(NullLogger<SnmpProvider>.Instance, new CounterLoader(file));

        var values = provider.GetValues(new List<string> { SysServices, SysOrLastChange }, IPAddress.Loopback);
        var agent = await provider.GetCounters("Agent", IPAddress.Loopback);
        var printer = await provider.GetCounters("Printer", IPAddress.Loopback);
        var unknown = await provider.GetCounters("Unknown", IPAddress.Loopback);
        int closedPort;
        // The port is bound and released again, so nothing answers on it.
        using (var udp = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            closedPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

        // GetValues is keyed by OID.
        Assert.Equal(72, values[SysServices]);
        // A counter with several OIDs is the sum of their values.
        Assert.Equal(values[SysServices] + values[SysOrLastChange], agent["total"]);
        // sysDescr is text, so the counter that reads it gives -1.
        Assert.Equal(-1, agent["text"]);
        // snmpd does not answer the printer OID, so the whole model comes back null rather than a
        // partial result.
        Assert.Null(printer);
        Assert.Null(provider.GetValues(new List<string> { SysServices }, IPAddress.Loopback, (ushort)closedPort));
        // A model that is not in the file gives null.
        Assert.Null(unknown);
    }
}
