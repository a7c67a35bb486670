/*
 * Default login methods; the EnumMember values give the lowercase names used in serialization.
 */
using System.Runtime.Serialization;

namespace Core.Database.Model
{
    public enum LoginMethodDefault
    {
        [EnumMember(Value = "qrcode")] QrCode,

        [EnumMember(Value = "keyboard")] Keyboard,
    }
}
