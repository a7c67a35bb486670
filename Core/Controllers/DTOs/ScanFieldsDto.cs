/*
 * One field of a scan form: id, name, numeric type, flags, current value, group, and a list of
 * name and value items.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class ScanFieldsDto
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("type")]
    public int Type { get; set; }

    /// <summary>
    /// ReadOnly and EmptyAllowed are integers in the JSON, while Private is a true boolean.
    /// </summary>
    [JsonProperty("readOnly")]
    public int ReadOnly { get; set; }

    [JsonProperty("emptyAllowed")]
    public int EmptyAllowed { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }

    [JsonProperty("group")]
    public string Group { get; set; }

    [JsonProperty("private")]
    public bool Private { get; set; }

    [JsonProperty("items")]
    public List<Item> Items { get; set; }

    public class Item
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
