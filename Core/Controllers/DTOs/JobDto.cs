/*
 * Identifies a job by its id and external id, along with its name and project.
 */
namespace Core.Controllers.DTOs;

public class JobDto
{
    public int ProjectId { get; set; }
    public string Name { get; set; }
    public string Id { get; set; }
    public string externalId { get; set; }
}
