/*
 * Database model of a terminal and its configuration. Terminal holds the stored capabilities,
 * serialized platform info and state, leaves platform info and TCP access to subclasses, and gives
 * subclasses helpers that read TerminalModel.VendorSpecificParams, each falling back to a
 * caller-given default when the map is null or the key is absent. The [Owned] types have no key of
 * their own and are stored with their owning entity, while TerminalsConfiguration is a separate
 * single-row table; the SMTP and SNMP settings compare by value.
 */
using Core.Controllers.DTOs;
using Core.Controllers.DTOs.PlatformInfo;
using Core.Network;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Core.Database.Model;

public abstract class Terminal
{   
    [Key, StringLength(20)]
    public string Id { get; set; } // Max pjl-id length is 20

    [Required]
    public TerminalModel TerminalModel { get; set; }

    public CapabilitiesDto Capabilities { get; set; }

    public string PlatformInfoSerialized { get; set; }
    

    public TerminalState State { get; set; }


    public abstract PlatformInfoDto GetPlatformInfo();
    /// <summary>
    /// JobManager wraps each returned provider in a using declaration, so the result of every call
    /// is disposed after one exchange.
    /// </summary>
    public abstract TcpProvider GetTcpProvider();

    /// <summary>
    /// Returns a copy with DeviceSpool and OfflineLogin forced to true whatever is stored;
    /// Capabilities must be non-null, or the Clone call throws.
    /// </summary>
    public virtual CapabilitiesDto GetResolvedCapabilities()
    {
        // Clone so that the stored capabilities are not modified
        var cap = (CapabilitiesDto)Capabilities.Clone();
        cap.DeviceSpool = true;
        cap.OfflineLogin = true;
        return cap;
    }

    // Helpers for querying data from TerminalModel
    protected T ParseVendorParamEnum<T>(string key, T def)
    {
        // Falls back to def when the map is null, the key is missing, the text is not an integer
        // or no member has that value; a combined flags value such as "3" is rejected unless some
        // member equals 3.
        if (TerminalModel.VendorSpecificParams != null
            && TerminalModel.VendorSpecificParams.TryGetValue(key, out var raw)
            && int.TryParse(raw, out var intVal)
            && Enum.IsDefined(typeof(T), intVal))
        {
            return (T) Enum.ToObject(typeof(T), intVal);
        }

        return def;
    }

    protected string ParseVendorParamString(string key, string def)
    {
        // Returns the stored text as is, even when empty; def is used only when the map or the key
        // is absent.
        if (TerminalModel.VendorSpecificParams != null
            && TerminalModel.VendorSpecificParams.TryGetValue(key, out var raw))
        {
            return raw;
        }

        return def;
    }
    
    protected T ParseVendorParamStringFlags<T>(string key, T def) where T : Enum
    { 
        if (TerminalModel.VendorSpecificParams != null
            && TerminalModel.VendorSpecificParams.TryGetValue(key, out var raw))
        {
            // Reads the value as comma-separated member names matched case-insensitively and ORs
            // them, skipping unknown names; "Read, write, bogus" gives Read|Write, and a value
            // with no known name gives 0, not def.
            var intVal = raw.Split(',')
                .Select(opt => opt.Trim())
                .Aggregate(0, (acc, opt) => Enum.TryParse(typeof(T), opt, true, out var p) ? Convert.ToInt32(p) | acc : acc);
            return (T)Enum.ToObject(typeof(T), intVal);
        }
        
        return def;
    }

    protected bool ParseVendorParamBoolean(string key, bool def)
    {
        // bool.TryParse accepts only "true" or "false" in any case, with surrounding whitespace
        // allowed; values such as "1" or "yes" fall back to def.
        if (TerminalModel.VendorSpecificParams != null
            && TerminalModel.VendorSpecificParams.TryGetValue(key, out var raw)
            && bool.TryParse(raw, out bool boolVal)) 
        {
            return boolVal;
        }

        return def;
    }
}


/// <summary>
/// Owned by Terminal, so its values are stored with the terminal; the printer id, both login method
/// fields, idle timeout and offline login are required.
/// </summary>
[Owned]
public class TerminalModel
{
    [Required]
    public int PrinterId { get; set; }

    public string AdminUsername { get; set; }

    public string AdminPassword { get; set; }

    public string PrinterAddress { get; set; }
    
    [Required]
    public TerminalLoginMethod LoginMethod { get; set; }
        
    /// <summary>
    /// This parameter is only used as user login method combination (PIN/CARD_ANY/PIN_CARD_ANY).
    /// (Actual usage should be preferred to use the <see cref="TerminalModel.LoginMethod"/>)
    /// </summary>
    [Required]
    public TerminalSimpleLoginMethods LoginMethodSimple { get; set; }

    public string Model { get; set; }
        
    [Required]
    public int IdleTimeout { get; set; }


    public string PackageUrl { get; set; }
    public string PrinterSerialNumber { get; set; }
    public TerminalSmtpConfiguration Smtp { get; set; }
    public TerminalSnmpProfileConfiguration SnmpProfile { get; set; }
    public bool IpFilters { get; set; }
    public string GuestLogin { get; set; }
    public string GuestLoginScreen { get; set; }
    public bool LanguageSelection { get; set; }
    public bool NumericKeyboard { get; set; }
    public bool FaxModule { get; set; }
    public string ServerAddress { get; set; }
    public TerminalLocalSpool LocalSpool { get; set; }
    [Required]
    public TerminalOfflineLogin OfflineLogin { get; set; }
    public bool KeepPrintingAfterLogout { get; set; }
    public bool PrintAllAfterLogin { get; set; }
    /// <summary>
    /// Free-form key/value settings read by Terminal's ParseVendorParam helpers, which tolerate a
    /// null map.
    /// </summary>
    public Dictionary<string, string> VendorSpecificParams { get; set; }
    
    /// <summary>
    /// Json.NET writes and reads this value as the member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public LoginMethodDefault LoginMethodDefault { get; set; }
    
    public TerminalFtp Ftp { get; set; }
}


/// <summary>
/// Separate single-row entity, not owned; its key defaults to 1 like the other settings tables.
/// </summary>
public class TerminalsConfiguration
{
    [Key]
    public int Id { get; set; } = 1;
    public string MobileUnlockUrl { get; set; }
    public string LogoUrl { get; set; }
    public bool PrintAllAfterLogin { get; set; }
    public string ThemeId { get; set; }
}

/// <summary>
/// Contains Ftp server account credentials used to scan documents.
/// </summary>
[Owned]
public class TerminalFtp
{
    public string Username { get; set; }
    public string Pwd { get; set; }
}

[Owned]
public sealed class TerminalSmtpConfiguration
{
    public string Address { get; set; }
    public int Port { get; set; }
    public string Security { get; set; }
    public int Timeout { get; set; }
    public int MaxEmailSize { get; set; }
    public string SenderAddress { get; set; }

    /// <summary>
    /// Compares all six fields by value; GetHashCode combines the same six, so equal configurations
    /// hash alike.
    /// </summary>
    private bool Equals(TerminalSmtpConfiguration other)
    {
        return Address == other.Address && Port == other.Port && Security == other.Security && Timeout == other.Timeout && MaxEmailSize == other.MaxEmailSize && SenderAddress == other.SenderAddress;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TerminalSmtpConfiguration) obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Address, Port, Security, Timeout, MaxEmailSize, SenderAddress);
    }
}

[Owned]
public sealed class TerminalSnmpProfileConfiguration
{
    public int Version { get; set; }
    public string CommunityRead { get; set; }
    public string CommunityWrite { get; set; }
    public string Username { get; set; }
    public string AuthProtocol { get; set; }
    public string AuthPassword { get; set; }
    public string PrivProtocol { get; set; }
    public string PrivPassword { get; set; }
    public string Context { get; set; }

    /// <summary>
    /// Value equality over all nine fields, including both passwords.
    /// </summary>
    private bool Equals(TerminalSnmpProfileConfiguration other)
    {
        return Version == other.Version && CommunityRead == other.CommunityRead && CommunityWrite == other.CommunityWrite && Username == other.Username && AuthProtocol == other.AuthProtocol && AuthPassword == other.AuthPassword && PrivProtocol == other.PrivProtocol && PrivPassword == other.PrivPassword && Context == other.Context;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((TerminalSnmpProfileConfiguration) obj);
    }

    /// <summary>
    /// HashCode.Add is used because HashCode.Combine takes at most eight values and there are nine
    /// fields.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Version);
        hash.Add(CommunityRead);
        hash.Add(CommunityWrite);
        hash.Add(Username);
        hash.Add(AuthProtocol);
        hash.Add(AuthPassword);
        hash.Add(PrivProtocol);
        hash.Add(PrivPassword);
        hash.Add(Context);
        return hash.ToHashCode();
    }
}

[Owned]
public class TerminalLocalSpool
{
    public bool Enabled { get; set; }
    public int DeleteTimeout { get; set; }
    public bool FollowMe { get; set; }
}

[Owned]
public class TerminalOfflineLogin
{
    /// <summary>
    /// Nullable members keep an unset value apart from false or zero.
    /// </summary>
    public bool? Enabled { get; set; }

    public int? DeleteTimeout { get; set; }

    public TerminalOfflineLoginSync Sync { get; set; }
}

[Owned]
public class TerminalOfflineLoginSync
{
    public bool? Enabled { get; set; }

    public int? SyncInterval { get; set; }
}

/// <summary>
/// HostName is required, while both ports default to 0 when unset.
/// </summary>
[Owned]
public class TerminalLdapServerConfiguration
{
    public bool Enabled { get; set; }

    [Required]
    public string HostName { get; set; }

    public int Port { get; set; }

    public int PortSsl { get; set; }
}
