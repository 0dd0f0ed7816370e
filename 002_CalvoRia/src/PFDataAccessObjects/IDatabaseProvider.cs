using System.Data;
using System.Data.Common;
using PFCollectionsObjects;

namespace PFDataAccessObjects
{
    /// <summary>
    /// What every database class of this library offers (PFMsOracle, PFOleDb): connection, queries,
    /// tables, import and export of data, XML files and the table definitions PFDatabase works with.
    /// </summary>
    public interface IDatabaseProvider
    {
        DatabasePlatform DbPlatform { get; }
        DbConnection Connection { get; }
        DbCommand Command { get; }
        CommandType CommandType { get; set; }
        int CommandTimeout { get; set; }
        string SQLQuery { get; set; }
        string ConnectionString { get; set; }
        bool IsConnected { get; }
        string CurrentConnectionState { get; }

        void OpenConnection();
        void CloseConnection();
        DbDataReader RunQueryDataReader();
        DbDataReader RunQueryDataReader(string sqlQuery, CommandType pCommandType);
        DataSet RunQueryDataSet();
        DataSet RunQueryDataSet(string sqlQuery, CommandType pCommandType);
        DataTable RunQueryDataTable();
        DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType);
        int RunNonQuery();
        int RunNonQuery(string sqlText, CommandType pCommandType);

        bool CreateTable(DataTable dt);
        bool CreateTable(DataTable dt, out string createScript);
        bool TableExists(string tableName);
        bool TableExists(string schemaName, string tableName);
        bool TableExists(string catalogName, string schemaName, string tableName);
        bool TableExists(PFTableDef td);
        bool DropTable(string tableName);
        bool DropTable(string schemaName, string tableName);
        bool DropTable(string catalogName, string schemaName, string tableName);
        bool DropTable(PFTableDef td);
        string BuildTableCreateStatement(DataTable dt);

        DataTable ConvertDataReaderToDataTable(DbDataReader rdr);
        DataTable ConvertDataReaderToDataTable(DbDataReader rdr, string tableName);
        void ProcessDataReader(DbDataReader rdr);
        void ProcessDataSet(DataSet ds);
        void ProcessDataTable(DataTable tab);
        void ImportDataFromDataTable(DataTable dt);
        void ImportDataFromDataTable(DataTable dt, int updateBatchSize);
        void ExtractDelimitedDataFromDataReader(DbDataReader rdr, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine);
        void ExtractDelimitedDataFromDataSet(DataSet ds, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine);
        void ExtractDelimitedDataFromTable(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine);
        void ExtractFixedLengthDataFromDataReader(DbDataReader rdr, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation);
        void ExtractFixedLengthDataFromDataSet(DataSet ds, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation);
        void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation);

        DataTable LoadXmlFileToDataTable(string filePath);
        DataSet LoadXmlFileToDataSet(string filePath);
        void SaveDataReaderToXmlFile(DbDataReader rdr, string filePath);
        void SaveDataReaderWithSchemaToXmlFile(DbDataReader rdr, string filePath);
        void SaveDataReaderToXmlSchemaFile(DbDataReader rdr, string filePath);
        void SaveDataTableToXmlFile(DataTable dt, string filePath);
        void SaveDataTableWithSchemaToXmlFile(DataTable dt, string filePath);
        void SaveDataTableToXmlSchemaFile(DataTable dt, string filePath);
        void SaveDataSetToXmlFile(DataSet ds, string filePath);
        void SaveDataSetWithSchemaToXmlFile(DataSet ds, string filePath);
        void SaveDataSetToXmlSchemaFile(DataSet ds, string filePath);

        bool TypeIsUserTable(DataRow dr);
        string GetFullTableName(DataRow dr);
        TableNameQualifiers GetTableNameQualifiers(DataRow dr);
        string RebuildFullTableName(PFTableDef tabDef, string newSchemaName);
        PFList<PFTableDef> GetTableList();
        PFList<PFTableDef> GetTableList(string[] includePatterns, string[] excludePatterns);
        PFList<PFTableDef> ConvertTableDefs(PFList<PFTableDef> tableDefs, string newSchemaName);
        int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs);
        int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs, bool dropBeforeCreate);
        PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, string newSchemaName, bool dropBeforeCreate);
        PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, string[] tableIncludePatterns, string[] tableExcludePatterns, string newSchemaName, bool dropBeforeCreate);
    }
}
