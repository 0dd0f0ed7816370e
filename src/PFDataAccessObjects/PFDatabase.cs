using System.Data;
using PFCollectionsObjects;

namespace PFDataAccessObjects
{
    /// <summary>
    /// A database on a platform, reached through the provider class for that platform:
    /// PFMsOracle for MSOracle, PFOleDb (an OLE DB provider) for every other platform.
    /// </summary>
    public class PFDatabase
    {
        private DatabasePlatform _dbPlatform;
        private IDatabaseProvider _db;

        public PFDatabase(DatabasePlatform dbPlatform)
        {
            _dbPlatform = dbPlatform;
            _db = dbPlatform == DatabasePlatform.MSOracle ? (IDatabaseProvider)new PFMsOracle() : new PFOleDb();
        }

        public DatabasePlatform DbPlatform
        {
            get { return _dbPlatform; }
        }

        public string ConnectionString
        {
            get { return _db.ConnectionString; }
            set { _db.ConnectionString = value; }
        }

        public void OpenConnection()
        {
            _db.OpenConnection();
        }

        public void CloseConnection()
        {
            _db.CloseConnection();
        }

        public PFList<PFTableDef> GetTableList(string[] includePatterns, string[] excludePatterns)
        {
            return _db.GetTableList(includePatterns, excludePatterns);
        }

        public DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType)
        {
            return _db.RunQueryDataTable(sqlQuery, pCommandType);
        }
    }
}
