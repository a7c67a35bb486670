namespace Core.Network.Model
{
    /// <summary>
    /// Server-side levels. TcpProvider.ParseLogLevel maps each one, so a new member there needs a
    /// case or it throws.
    /// </summary>
    public enum FennoNoLogLevel
    {
        Trace,
        Debug,
        Info,
        Notice,
        Warning,
        Error,
        Critical,
        Alert,
        Emergency
    }
}
