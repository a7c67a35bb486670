/*
 * Account section of a job release request; minimum credit and group id are optional.
 */
namespace Core.Controllers.DTOs;

public class JobReleaseAccountDto
{
    public string Name { get; set; }
    public double? MinCredit { get; set; }
    public string Type { get; set; }
    public string Reference { get; set; }
    public int? GroupId { get; set; }
}
