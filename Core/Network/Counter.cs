using System.Collections.Generic;
using Newtonsoft.Json;

namespace Core.Network;

/// <summary>
/// One named page counter whose value is the sum of the values read for every OID in Snmp.
/// </summary>
public class Counter
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("snmp")]
    public List<string> Snmp { get; set; }
}
