using System.Data;
using System.Data.Common;
using PFCollectionsObjects;

namespace PFDataAccessObjects
{
    /// <summary>
    /// What PFDatabase and PFTableDefinitions ask of every database class of this library (PFMsOracle, PFOleDb):
    /// connection, queries, tables and the table definitions PFDatabase works with.
    /// </summary>
    public interface IDatabaseProvider
    {
        DbConnection Connection { get; }
        string ConnectionString { get; set; }
        bool IsConnected { get; }

        void OpenConnection();
        void CloseConnection();
        DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType);

        bool CreateTable(DataTable dt);
        bool TableExists(PFTableDef td);
        bool DropTable(PFTableDef td);

        DataTable ConvertDataReaderToDataTable(DbDataReader rdr, string tableName);
        void ImportDataFromDataTable(DataTable dt);

        bool TypeIsUserTable(DataRow dr);
        string GetFullTableName(DataRow dr);
        TableNameQualifiers GetTableNameQualifiers(DataRow dr);
        string RebuildFullTableName(PFTableDef tabDef, string newSchemaName);
        PFList<PFTableDef> GetTableList(string[] includePatterns, string[] excludePatterns);
    }
}
