/*
 * Error body that pairs a result code with a readable description.
 */
namespace Core.Controllers.DTOs;

public class TerminalApiErrorDto
{
    public TerminalErrorResult Result { get; set; }
    public string Description { get; set; }
}
