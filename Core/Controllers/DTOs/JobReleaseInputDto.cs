/*
 * Request to release the listed job ids for a user, with account, price list, optional project and
 * free-form options.
 */
namespace Core.Controllers.DTOs;

public class JobReleaseInputDto
{
    public UserDto User { get; set; }
    public List<int> JobIds { get; set; }
    public JobReleaseAccountDto Account { get; set; }
    public PriceListDto PriceList { get; set; }
    public int? ProjectId { get; set; }
    public Dictionary<string, object> ReleaseOptions { get; set; }
}
