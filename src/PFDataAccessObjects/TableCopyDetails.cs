/*
 * Holds one table's source and destination names, rows-copied count and result text, each settable
 * and defaulting to empty or zero.
 */
namespace PFDataAccessObjects
{
    /// <summary>
    /// What PFTableDefinitions.CopyTableDataFromTableDefs did with one table.
    /// </summary>
    public class TableCopyDetails
    {
        public string SourceTableName { get; set; } = string.Empty;
        public string DestinationTableName { get; set; } = string.Empty;
        public int NumRowsCopied { get; set; }
        public string CopyResult { get; set; } = string.Empty;
    }
}
