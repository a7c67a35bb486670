/*
 * Terminal capability flags exchanged as JSON. The Owned attribute makes Entity Framework Core
 * store them as part of an owning entity, not as an entity of their own.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

[OwnedAttribute]
public class CapabilitiesDto : ICloneable
{
    [JsonProperty("fwVersion")]
    public string FwVersion { get; set; }

    [JsonProperty("buildDate")]
    public string BuildDate { get; set; }

    [JsonProperty("serverLogout")]
    public bool ServerLogout { get; set; }
        
    [JsonProperty("downloadLogs")]
    public bool DownloadLogs { get; set; }

    [JsonProperty("panelScanSenderSet")]
    public bool PanelScanSenderSet { get; set; }
        
    /// <summary>
    /// When this format is null it is left out of the JSON instead of being written as null.
    /// </summary>
    [JsonProperty("panelScanStartDateTimeFormat", NullValueHandling = NullValueHandling.Ignore)]
    public string PanelScanStartDateTimeFormat { get; set; }

    [JsonProperty("coverage")]
    public bool Coverage { get; set; }

    [JsonProperty("jobArchiving")]
    public bool JobArchiving { get; set; }

    /// <summary>
    /// DeviceSpool and OfflineLogin are sent in JSON, but NotMapped keeps them out of the database
    /// columns.
    /// </summary>
    [JsonProperty("deviceSpool")]
    [NotMapped] 
    public bool DeviceSpool { get; set; }

    [JsonProperty("offlineLogin")]
    [NotMapped]
    public bool OfflineLogin { get; set; }

    /// <summary>
    /// Copies every property by value. All properties are strings or bools, so the copy shares
    /// nothing mutable with the original.
    /// </summary>
    public object Clone()
    {
        return new CapabilitiesDto
        {
            FwVersion = FwVersion,
            BuildDate = BuildDate,
            ServerLogout = ServerLogout,
            DownloadLogs = DownloadLogs,
            PanelScanSenderSet = PanelScanSenderSet,
            PanelScanStartDateTimeFormat = PanelScanStartDateTimeFormat,
            Coverage = Coverage,
            JobArchiving = JobArchiving,
            DeviceSpool = DeviceSpool,
            OfflineLogin = OfflineLogin
        };
    }
}
