/*
 * Describes one service entry for the external registry. Newtonsoft maps each property to a
 * lowercase JSON field, and ServiceRegistry fills the entry before handing it to the registerer.
 */
using System;
using System.Net.Sockets;
using Newtonsoft.Json;
namespace Core.Service;

public class ServiceRegistration
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }
    
    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("scheme")]
    public string Scheme { get; set; }

    [JsonProperty("hostname")]
    public string Hostname { get; set; }

    [JsonProperty("port")]
    public int Port { get; set; }

    [JsonProperty("private")]
    public bool Private { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    /// <summary>
    /// By default Newtonsoft writes this enum as its integer value, so Tcp becomes 6.
    /// </summary>
    [JsonProperty("type")]
    public ProtocolType Type { get; set; }

    [JsonProperty("tags")]
    public string Tags { get; set; }

    [JsonProperty("secured")]
    public bool Secured { get; set; }
}
