namespace PFDataAccessObjects
{
    /// <summary>
    /// The parts of a table's name as a provider's schema row gives them.
    /// </summary>
    public class TableNameQualifiers
    {
        public string TableCatalog { get; set; } = string.Empty;
        public string TableSchema { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
    }
}
