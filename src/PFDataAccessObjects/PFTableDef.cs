using System.Data;

namespace PFDataAccessObjects
{
    /// <summary>
    /// A table of a database: its owner (schema), name, full name as queries use it, and its
    /// columns as an empty DataTable.
    /// </summary>
    public class PFTableDef
    {
        public string TableOwner { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public string TableFullName { get; set; } = string.Empty;
        public DataTable TableObject { get; set; }
    }
}
