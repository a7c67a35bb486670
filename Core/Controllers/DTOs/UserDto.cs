/*
 * Identifies a user by numeric id and name.
 */
namespace Core.Controllers.DTOs;

public class UserDto
{
    public string Name { get; set; }
    public int Id { get; set; }
}
