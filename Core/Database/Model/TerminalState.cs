/*
 * Initialization state of a terminal: not yet initialized, initialized, or failed.
 */
namespace Core.Database.Model
{
    public enum TerminalState
    {
        NotInitialized = 0,

        Initialized = 1,

        InitializationFailed = 2
    }
}
