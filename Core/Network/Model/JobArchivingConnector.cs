namespace Core.Network.Model
{
    /// <summary>
    /// Parsed case-insensitively from the configured connector text. Text that does not parse
    /// becomes None.
    /// </summary>
    public enum JobArchivingConnector
    {
        None = 0,
        Pdf = 1,
        Jpeg = 2,
        Tiff = 3
    }
}
