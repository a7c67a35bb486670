/*
 * Pairs the user starting a job with the job itself.
 */
namespace Core.Controllers.DTOs;

public class JobStartDto
{
    public UserDto User { get; set; }
    public JobDto Job { get; set; }
}
