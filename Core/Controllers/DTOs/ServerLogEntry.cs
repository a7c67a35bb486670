/*
 * One log record sent by a terminal. LogController maps Level through its own name table, so only
 * names listed there can be logged.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs
{
    public class ServerLogEntry
    {
        [JsonProperty("level")]
        public string Level { get; set; }
        [JsonProperty("date")]
        public DateTimeOffset Date { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("context")]
        public string Context { get; set; }
        [JsonProperty("lineNumber")]
        public int LineNumber { get; set; }
        [JsonProperty("stack")]
        public string Stack { get; set; }
    }
}
