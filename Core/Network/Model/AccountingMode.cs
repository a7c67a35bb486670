namespace Core.Network.Model
{
    /// <summary>
    /// Copied unchanged into the package info sent to the terminal.
    /// </summary>
    public enum AccountingMode
    {
        CostCenter = 0,
        Account = 1
    }
}
