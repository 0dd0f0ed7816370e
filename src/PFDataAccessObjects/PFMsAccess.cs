using System.Data;
using System.Data.OleDb;

namespace PFDataAccessObjects
{
    /// <summary>
    /// An Access database file, reached through the Access OLE DB provider.
    /// </summary>
    public class PFMsAccess
    {
        private string _databasePath;

        public PFMsAccess(string databasePath)
        {
            _databasePath = databasePath;
        }

        /// <summary>
        /// Creates the table in the database file with the Access column types of PFTableBuilder.
        /// </summary>
        public void CreateTable(DataTable dt)
        {
            OleDbConnectionStringBuilder cSB = new OleDbConnectionStringBuilder();
            cSB.Provider = "Microsoft.ACE.OLEDB.12.0";
            cSB.DataSource = _databasePath;
            using (OleDbConnection conn = new OleDbConnection(cSB.ToString()))
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand(new PFTableBuilder(DatabasePlatform.MSAccess).BuildTableCreateStatement(dt), conn);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
