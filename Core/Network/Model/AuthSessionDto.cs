/*
 * Models the session returned by a login, built fresh on each read as anonymous cookie and header
 * objects; deserialization throws if SessionId is missing or null.
 */
using Newtonsoft.Json;

namespace Core.Network.Model
{
    public class AuthSessionDto
    {
        [JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public string SessionId { get; set; }

        public string SessionKey { get; set; }

        public string SessionName { get; set; }

        public object Cookies => new
        {
            lang = "en",
            SessionID = SessionId,
            SessionKey = SessionKey,
            SessionName = SessionName,
        };

        public object Headers => new
        {
            SessionKey = SessionKey,
            XRequestedWith = "XMLHttpRequest",
        };
    }
}
