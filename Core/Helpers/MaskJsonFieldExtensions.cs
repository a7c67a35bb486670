using System;
using Core.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Helpers;

public static class MaskJsonFieldExtensions
{
    /// <summary>
    /// Replacement text for masked values, and also the whole result when the input cannot be
    /// masked.
    /// </summary>
    private const string Mask = "----Masked----";

    private static string[] GlobalMaskedFields()
    {
        // A new array is built on every call, so a caller changing it cannot alter the defaults.
        return new[] {"adminPin", "*.adminPin", "adminPassword", "serverCertificate", "serverCertificateAuthority"};
    }

    /// <summary>
    /// Masks values in a json string for given properties
    /// All occurrences of a property in the json will be masked, no matter on which depth in the json.
    /// E.g. "pinCode" masks all pinCode properties, "terminalCredentials.pin" only masks pin properties within the "terminalCredentials" property, "*.pin" masks all pin properties that are not root properties
    /// Param: value: Value which should be masked in json format. maskedFields: Property of which values should be masked. Multiple possible.
    /// </summary>
    /// <returns>Masked string in json format</returns>
    public static string MaskJsonFields(this string value)
    {
        return value.MaskJsonFields(GlobalMaskedFields());
    }

    /// <summary>
    /// Masks values in a json string for given properties
    /// All occurrences of a property in the json will be masked, no matter on which depth in the json.
    /// E.g. "pinCode" masks all pinCode properties, "terminalCredentials.pin" only masks pin properties within the "terminalCredentials" property, "*.pin" masks all pin properties that are not root properties
    /// Param: value: Value which should be masked in json format. maskedFields: Property of which values should be masked. Multiple possible.
    /// </summary>
    /// <returns>Masked string in json format</returns>
    public static string MaskJsonFields(this string value, params string[] maskedFields)
    {
        try
        {
            // Re-parsing the masked text and writing it with Formatting.None gives compact
            // single-line JSON.
            return JToken.Parse(JsonMasking.JsonMasking.MaskFields(value, maskedFields, Mask))
                .ToString(Formatting.None);
        }
        catch (Exception ex)
        {
            LoggerManager.Global.Warn(ex, "String could not be masked, the mask will be returned. (Only strings with json format can be masked)");
            return Mask;
        }
    }
}
