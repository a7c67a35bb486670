namespace Core.Network.Model
{
    /// <summary>
    /// Informational is an alias of Info with the same value 3, so converting 3 to text may give
    /// either name.
    /// </summary>
    public enum TerminalLogLevel
    {
        Verbose = 0,
        Debug = 1,
        Finer = 2,
        Info = 3,
        Informational = Info,
        Warning = 4,
        Error = 5,
        Severe = 6,
        System = 7
    }
}
