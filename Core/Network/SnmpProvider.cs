/*
 * Reads integer SNMP values from a device and combines them into named counters for a given model.
 * GetCounters asks CounterLoader for the model's counter definitions and flattens every counter's
 * OIDs into one list. It fetches all of them in a single SNMPv1 GET through GetValues, retrying
 * once after one second if the first attempt yields null. Each counter's value is then the sum of
 * its OIDs' values, or -1 when any of them is missing from the reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Core.Helpers;
using Microsoft.Extensions.Logging;
using SnmpSharpNet;

namespace Core.Network;

public class SnmpProvider
{
    private readonly ILogger<SnmpProvider> _logger;
    private readonly CounterLoader _counterLoader;

    public SnmpProvider(ILogger<SnmpProvider> logger, CounterLoader counterLoader)
    {
        _logger = logger;
        _counterLoader = counterLoader;
    }

    /// <summary>
    /// Returns null both when no response arrives and when the agent reports a non-zero error
    /// status, logging each case. Keys are the OID strings as the reply reports them, not as
    /// requested.
    /// </summary>
    public Dictionary<string, int> GetValues(List<string> objectIds, IPAddress targetAddress, ushort port = 161)
    {
        var ret = new Dictionary<string, int>();
        var vbList = new VbCollection();
        foreach (var oid in objectIds)
            vbList.Add(oid);
        
        var pdu = Pdu.GetPdu(vbList);
        using var target = new UdpTarget(targetAddress) { Port = port };
        // SNMPv1 with the "public" community string; port defaults to 161.
        var agentParameters = new AgentParameters(SnmpVersion.Ver1, new OctetString("public"));
        var response = target.Request(pdu, agentParameters);

        if (response is null)
        {
            _logger.LogError("SNMP request failed. TargetAddress: {}", targetAddress.ToString());
            ret = null;
        }
        else
        {
            if (response.Pdu.ErrorStatus == 0)
            {
                foreach (var vb in response.Pdu.VbList)
                {
                    // Values whose text does not parse as an int are dropped, so the result can
                    // hold fewer entries than requested; GetCounterValue then treats those OIDs as
                    // missing.
                    if (int.TryParse(vb.Value.ToString(), out var value))
                        ret.Add(vb.Oid.ToString(), value);
                }
            }
            else
            {
                _logger.LogError("SNMP request failed. TargetAddress: {}, Error code: {}, Error name: {}",
                    targetAddress.ToString(), response.Pdu.ErrorStatus, ((PduErrorStatus)response.Pdu.ErrorStatus).ToString());
                ret = null;
            }
        }
        return ret;
    }

    private List<string> GetObjectIds(List<Counter> counters)
    {
        var ids = new List<string>();
        foreach (var counter in counters)
        {
            foreach (var objectId in counter.Snmp)
            {
                ids.Add(objectId);
            }
        }

        return ids;
    }

    /// <summary>
    /// Sums the counter's OIDs in order and gives up at the first absent one. Example: Snmp = [a,
    /// b] with a=10 and b=5 gives 15; if b is absent the result is -1, whatever was summed before.
    /// </summary>
    private int GetCounterValue(Dictionary<string, int> values, Counter counter)
    {
        var ret = 0;
        foreach (var s in counter.Snmp)
        {
            if (values.ContainsKey(s))
            {
                ret += values[s];
            }
            else
            {
                ret = -1;
                break;
            }
        }

        return ret;
    }

    /// <summary>
    /// Returns null when the model has no counter definitions or both fetch attempts fail.
    /// Otherwise it returns one entry per counter, keyed by Counter.Name.
    /// </summary>
    public async Task<Dictionary<string, int>> GetCounters(string model, IPAddress ipAddress)
    {
        var ret = new Dictionary<string, int>();
        var counters = _counterLoader.GetCounters(model);
        if (counters is not null)
        {
            var objectIds = GetObjectIds(counters);
            var values = GetValues(objectIds, ipAddress);

            if (values is null)
            {
                // A single one-second pause before the only retry.
                await Task.Delay(1000);
                values = GetValues(objectIds, ipAddress);
            }

            if (values is not null)
            {
                foreach (var counter in counters)
                {
                    ret.Add(counter.Name, GetCounterValue(values, counter));
                }
            }
            else
            {
                ret = null;
                _logger.LogError("Could not fetch counters for model: {}; IpAddress: {}", model,
                    ipAddress.ToString());
            }
        }
        else
        {
            ret = null;
            _logger.LogError("Missing counters for model: {}; IpAddress: {}", model, ipAddress.ToString());
        }

        return ret;
    }
}
