namespace Ralvirix.Core.Database
{
    /// <summary>
    /// Plain holder. RalvirixStartup fills both properties once, when the singleton is created.
    /// </summary>
    public class DatabaseServerInfoProvider : IDatabaseServerInfoProvider
    {
        public string DatabaseServerPath { get; set; }

        public DatabaseSettings DatabaseSettings { get; set; }
    }
}
