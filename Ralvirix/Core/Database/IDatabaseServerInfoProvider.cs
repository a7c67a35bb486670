namespace Ralvirix.Core.Database
{
    public interface IDatabaseServerInfoProvider
    {
        string DatabaseServerPath { get; }

        /// <summary>
        /// Null when configuration has no DB section. DatabaseMaintenance allows for that.
        /// </summary>
        DatabaseSettings DatabaseSettings { get; }
    }
}
