namespace Core.Network.Model
{
    /// <summary>
    /// Unknown is 0 and is the starting value of ConnectionStatus.Hello.
    /// </summary>
    public enum HelloResultResult
    {
        Unknown = 0,
        Success = 1,
        InvalidConfiguration = 2,
        NotFound = 3,
        Error = 4
    }
}
