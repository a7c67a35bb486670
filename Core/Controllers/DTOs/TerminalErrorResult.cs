/*
 * Result codes for terminal operations; Success is zero and every other member has a fixed nonzero
 * value.
 */
namespace Core.Controllers.DTOs
{
    public enum TerminalErrorResult
    {
        Success = 0,
        InvalidOperation = 4317,
        InteractiveSessionInProgress = 0x20000005,
        Error = 0x20000010,
        NoTerminal = 0x20000015,
        NoAccount = 0x20000016
    }
}
