using Newtonsoft.Json.Linq;

namespace Core.Helpers;

/// <summary>
/// Holds the JSON object parsed by EncryptionHelper.DecryptJson.
/// </summary>
public class DecryptionResult
{
    public JObject Data { get; set; }
}
