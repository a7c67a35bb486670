/*
 * Carries optional license notices; with EmitDefaultValue false, DataContract serialization omits
 * either property when null, and Newtonsoft reads and writes the same camelCase names.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Core.Network.Model;

[DataContract]
public class License
{
    [DataMember(Name = "specialEdition", EmitDefaultValue = false)]
    [JsonProperty(PropertyName = "specialEdition")] //Newtonsoft Json
    public string? SpecialEdition { get; set; }
	
    [DataMember(Name = "warning", EmitDefaultValue = false)]
    [JsonProperty(PropertyName = "warning")] //Newtonsoft Json
    public string? Warning { get; set; }
}
