using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Core.Helpers;

/// <summary>
/// Packets exchanged with the terminal over TCP: a JSON object encrypted with AES-128 ECB and zero padding.
/// </summary>
public static class EncryptionHelper
{
    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static byte[] CreateEncryptedJson(string terminalId, string sessionId, int opCode, object data, byte[] key)
    {
        // Property names are camelCased, including those inside data.
        var json = JsonConvert.SerializeObject(new { terminalId, sessionId, opCode, data }, SerializerSettings);
        return Encrypt(Encoding.UTF8.GetBytes(json), key);
    }

    public static DecryptionResult DecryptJson(byte[] data, byte[] key)
    {
        try
        {
            var plain = Decrypt(data, key);
            var length = plain.Length;
            // Drops trailing zero bytes left by zero padding. Valid JSON text never ends in a zero
            // byte. For example, 20 bytes of JSON decrypts to 32, and the 12 zeros are removed.
            while (length > 0 && plain[length - 1] == 0)
                length--;
            return new DecryptionResult { Data = JObject.Parse(Encoding.UTF8.GetString(plain, 0, length)) };
        }
        catch (Exception e) when (e is JsonException or CryptographicException or ArgumentException)
        {
            throw new EncryptionException("The packet could not be decrypted to JSON", e);
        }
    }

    public static T ExtractObjectFromEncryptedJsonData<T>(byte[] data, string valueKey, byte[] key)
    {
        var value = DecryptJson(data, key).Data[valueKey];
        // An absent key or a JSON null gives default(T).
        return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
    }

    public static byte[] Encrypt(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        // Setting Key throws if its length is not a valid AES key size.
        aes.Key = key;
        // Zero padding rounds up to the 16-byte block: 20 bytes become 32, and 32 stay 32.
        return aes.EncryptEcb(data, PaddingMode.Zeros);
    }

    public static byte[] Decrypt(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptEcb(data, PaddingMode.Zeros);
    }

    public static byte[] CombineArrays(params byte[][] arrays)
    {
        // Concatenates in argument order: arrays of 4 and 16 bytes give 20.
        return arrays.SelectMany(array => array).ToArray();
    }
}
