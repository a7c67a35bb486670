using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Core.Network;

/// <summary>
/// Page counters per printer model, read from a JSON file: { "model": [ { "name": ..., "snmp": [ oid, ... ] } ] }.
/// </summary>
public class CounterLoader
{
    private readonly Dictionary<string, List<Counter>> _counters;

    public CounterLoader(string filePath)
    {
        // A file that holds only the JSON literal null gives an empty map instead of a null field.
        // A missing file throws from the constructor.
        _counters = JsonConvert.DeserializeObject<Dictionary<string, List<Counter>>>(File.ReadAllText(filePath))
                    ?? new Dictionary<string, List<Counter>>();
    }

    public List<Counter> GetCounters(string model)
    {
        // Returns null for a null or unknown model. Matching is case-sensitive.
        return model != null && _counters.TryGetValue(model, out var counters) ? counters : null;
    }
}
