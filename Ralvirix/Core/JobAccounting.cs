namespace Ralvirix.Core
{
    public enum JobAccounting
    {
        /// <summary>
        /// The numeric values are fixed. RalvirixTerminal reads this from the jobAccounting vendor
        /// parameter, with Disabled as the default.
        /// </summary>
        Disabled = 0,
        Enabled = 1
    }
}
