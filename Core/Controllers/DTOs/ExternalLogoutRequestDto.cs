/*
 * Request body that names the user to log out by numeric id.
 */
namespace Core.Controllers.DTOs;

public class ExternalLogoutRequestDto
{
    public int UserId { get; set; }
}
