/*
 * Data for a scan that is being waited on. The copy constructor assigns each field, so the copy
 * and the original share the same Profile object.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class AwaitScanDto
{
    public ScanProfileDto Profile { get; set; }
    public string ScanProfileId { get; set; }
    public int? ProjectId { get; set; }
    public string ScanId { get; set; }
    public string TerminalId { get; set; }

    public AwaitScanDto()
    {
        
    }
    
    public AwaitScanDto(AwaitScanDto dto)
    {
        Profile = dto.Profile;
        ScanProfileId = dto.ScanProfileId;
        ProjectId = dto.ProjectId;
        ScanId = dto.ScanId;
        TerminalId = dto.TerminalId;
    }
}
