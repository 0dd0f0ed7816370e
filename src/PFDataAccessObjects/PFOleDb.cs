/*
 * Wraps an OLE DB connection behind the IDatabaseProvider contract. It holds a connection string,
 * query text, command type and timeout; it runs queries and non-queries, checks for, creates and
 * drops tables, and bulk-inserts a DataTable. The platform behind the connection is guessed from
 * the provider name in the connection string. That choice decides how PFTableBuilder writes CREATE
 * TABLE text, or whether PFMsAccess builds an Access table instead. One connection and one command
 * object are shared by the query methods, and the parameterless query overloads reuse the SQL and
 * command type stored by the last call with arguments. Row processing and text or XML export are
 * handed to PFDataProcessor and PFDataExporter, whose output comes back to callers through the
 * returnResult and returnResultAsString events.
 */
namespace PFDataAccessObjects
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.OleDb;
    using PFCollectionsObjects;
    using PFTextObjects;

    public class PFOleDb : IDatabaseProvider
    {
        /// <summary>
        /// Read by DbPlatform and used as the starting value in GetDatabasePlatform and
        /// BuildTableCreateStatement, where the connection-string check replaces it.
        /// </summary>
        private DatabasePlatform _dbPlatform;
        /// <summary>
        /// Overwritten from the connection state on every read of IsConnected, so it reflects that
        /// read only.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Raised by OutputResults for each row that PFDataProcessor hands back during
        /// ProcessDataTable; with no subscriber the rows are dropped.
        /// </summary>
        public event ResultDelegate returnResult;
        /// <summary>
        /// Raised by OutputResultsAsString for each line of delimited or fixed-length text produced
        /// by the Extract methods.
        /// </summary>
        public event ResultAsStringDelegate returnResultAsString;
        /// <summary>
        /// Shared buffer for error messages; each user clears it with Length = 0 before appending,
        /// so text from one error does not carry into the next.
        /// </summary>
        private System.Text.StringBuilder _msg = new System.Text.StringBuilder();
        // Connection and command are made on first use, so a PFOleDb can be made where no OLE DB
        // provider is installed (Mono) and its work that needs no connection still runs.
        private OleDbConnection _oleDbConn;
        private OleDbCommand _oleDbCmd;
        /// <summary>
        /// Every use of _conn in this class goes through this getter. The first read of Connection,
        /// IsConnected, CurrentConnectionState or any query method therefore creates a connection
        /// with no connection string yet, and OpenConnection fills that in.
        /// </summary>
        private OleDbConnection _conn { get { return _oleDbConn ?? (_oleDbConn = new OleDbConnection()); } }
        /// <summary>
        /// Shared command used by RunQueryDataReader, RunQueryDataSet and RunQueryDataTable; each
        /// of them rewrites its connection, type, timeout and text before running, so settings from
        /// a previous query do not carry over.
        /// </summary>
        private OleDbCommand _cmd { get { return _oleDbCmd ?? (_oleDbCmd = new OleDbCommand()); } }
        /// <summary>
        /// Remembered command type for the parameterless query overloads; the overloads with
        /// arguments overwrite it with the type they were given.
        /// </summary>
        private CommandType _commandType = CommandType.Text;
        /// <summary>
        /// Timeout in seconds applied to each command this class builds or reuses; 300 means five
        /// minutes.
        /// </summary>
        private int _commandTimeout = 300;
        /// <summary>
        /// Remembered SQL for the parameterless overloads; the argument overloads of the RunQuery
        /// methods replace it, but RunNonQuery with arguments does not.
        /// </summary>
        private string _sqlQuery = string.Empty;
        /// <summary>
        /// Copied into the connection only inside OpenConnection, so changing it while a connection
        /// is open has no effect on that connection until it is closed and opened again;
        /// GetSupportedDataTypes and the platform checks read it directly.
        /// </summary>
        private string _connectionString = string.Empty;

        public PFOleDb()
        {
        }
        public DatabasePlatform DbPlatform
        {
            get
            {
                return _dbPlatform;
            }
        }
        /// <summary>
        /// Exposes the shared connection; reading it creates the object if needed but does not open
        /// it.
        /// </summary>
        public DbConnection Connection
        {
            get
            {
                return _conn;
            }
        }
        /// <summary>
        /// Returns the same command object the RunQuery methods reconfigure, so settings made on it
        /// here are overwritten by the next query call.
        /// </summary>
        public DbCommand Command
        {
            get
            {
                return _cmd;
            }
        }
        public CommandType CommandType
        {
            get
            {
                return _commandType;
            }
            set
            {
                _commandType = value;
            }
        }
        public int CommandTimeout
        {
            get
            {
                return _commandTimeout;
            }
            set
            {
                _commandTimeout = value;
            }
        }
        public string SQLQuery
        {
            get
            {
                return _sqlQuery;
            }
            set
            {
                _sqlQuery = value;
            }
        }
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            set
            {
                _connectionString = value;
            }
        }
        /// <summary>
        /// The result is true only when the connection state equals Open; reading _conn here
        /// creates the connection object on first use, which starts out Closed.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                _isConnected = false;
                if (_conn != null)
                {
                    if (_conn.State == ConnectionState.Open)
                    {
                        _isConnected = true;
                    }
                }
                return _isConnected;
            }
        }
        /// <summary>
        /// Returns the enum name of the shared connection's state, such as "Open" or "Closed".
        /// </summary>
        public string CurrentConnectionState
        {
            get
            {
                ConnectionState cs = ConnectionState.Closed;
                if (_conn != null)
                {
                    cs = _conn.State;
                }
                return cs.ToString();
            }
        }

        /// <summary>
        /// Convenience overload that discards the generated script.
        /// </summary>
        public bool CreateTable(DataTable dt)
        {
            string createScript = string.Empty;
            return CreateTable(dt, out createScript);
        }
        /// <summary>
        /// Picks the platform from the connection string. For Access it hands the work to
        /// PFMsAccess; for any other platform it builds a CREATE TABLE statement with
        /// PFTableBuilder and runs it on the shared connection. createScript holds the SQL that was
        /// run, or for Access a fixed alert text instead of SQL. Exceptions propagate to the
        /// caller, so the method either returns true or throws.
        /// </summary>
        public bool CreateTable(DataTable dt, out string createScript)
        {
            bool blnRetVal = true;
            string sql = string.Empty;
            DatabasePlatform dbPlatform = DatabasePlatform.OLEDB;
            try
            {
                dbPlatform = GetDatabasePlatform();
                PFTableBuilder tb = null;
                tb = new PFTableBuilder(dbPlatform);
                // Access tables are created through PFMsAccess rather than SQL, so no
                // table-builder statement is used on this branch.
                if (dbPlatform == DatabasePlatform.MSAccess)
                {
                    // The shared connection is closed while PFMsAccess works on the file named by
                    // Data Source, then reopened, so afterwards the connection is open even if it
                    // was closed before the call.
                    CloseConnection();
                    createScript = "*ALERT: ADODB/ADOX routines used to create an Access table.";
                    // OleDbConnectionStringBuilder parses the key=value pairs of the connection
                    // string, and the Data Source value is passed to PFMsAccess as the database
                    // path.
                    OleDbConnectionStringBuilder connStringBuilder = new OleDbConnectionStringBuilder(this.ConnectionString);
                    string dbPath = connStringBuilder["Data Source"].ToString();
                    PFMsAccess msa = new PFMsAccess(dbPath);
                    msa.CreateTable(dt);
                    msa = null;
                    OpenConnection();
                    blnRetVal = true;
                }
                else
                {
                    sql = tb.BuildTableCreateStatement(dt, this.ConnectionString);
                    createScript = sql;
                    // OpenConnection assigns the connection string, which ADO.NET rejects on an
                    // open connection, so it is only called when the state is not Open.
                    if (_conn.State != ConnectionState.Open)
                    {
                        OpenConnection();
                    }
                    RunNonQuery(sql, CommandType.Text);
                    blnRetVal = true;
                }
            }
            catch (OleDbException oledbex)
            {
                blnRetVal = false;
                throw oledbex;
            }
            catch (Exception ex)
            {
                blnRetVal = false;
                throw ex;
            }
            return blnRetVal;
        }
        /// <summary>
        /// Unlike CreateTable, this never routes through PFMsAccess. It only tells Access apart
        /// from everything else, so every non-Access provider gets the generic OLEDB builder, and
        /// the statement always runs as SQL on the shared connection. Like CreateTable, it returns
        /// true or rethrows.
        /// </summary>
        public bool CreateTableUsingOleDbSyntax(DataTable dt, out string createScript)
        {
            bool blnRetVal = true;
            string sql = string.Empty;
            DatabasePlatform dbPlatform = DatabasePlatform.OLEDB;
            try
            {
                // The Access check matches either the ACE or the Jet provider name anywhere in the
                // lowercased connection string.
                if ((this.ConnectionString.ToLower().Contains("provider=microsoft.ace.oledb".ToLower())) ||
                    (this.ConnectionString.ToLower().Contains("provider=microsoft.jet.oledb".ToLower())))
                {
                    dbPlatform = DatabasePlatform.MSAccess;
                }
                PFTableBuilder tb = null;
                tb = new PFTableBuilder(dbPlatform);
                sql = tb.BuildTableCreateStatement(dt, this.ConnectionString);
                createScript = sql;
                if (_conn.State != ConnectionState.Open)
                {
                    OpenConnection();
                }
                RunNonQuery(sql, CommandType.Text);
                blnRetVal = true;
            }
            catch (OleDbException oledbex)
            {
                blnRetVal = false;
                throw oledbex;
            }
            catch (Exception ex)
            {
                blnRetVal = false;
                throw ex;
            }
            return blnRetVal;
        }
        /// <summary>
        /// Runs caller-supplied DDL text unchanged, opening the connection first if it is not open;
        /// returns true or rethrows.
        /// </summary>
        public bool CreateTableUsingCustomScript(string createScript)
        {
            bool blnRetVal = true;
            string sql = string.Empty;
            try
            {
                sql = createScript;
                if (_conn.State != ConnectionState.Open)
                {
                    OpenConnection();
                }
                RunNonQuery(sql, CommandType.Text);
                blnRetVal = true;
            }
            catch (OleDbException oledbex)
            {
                blnRetVal = false;
                throw oledbex;
            }
            catch (Exception ex)
            {
                blnRetVal = false;
                throw ex;
            }
            return blnRetVal;
        }
        /// <summary>
        /// Returns the CREATE TABLE text PFTableBuilder produces for the detected platform without
        /// executing it; for Access this is text CreateTable itself would not run.
        /// </summary>
        public string BuildTableCreateStatement(DataTable dt)
        {
            string sql = string.Empty;
            DatabasePlatform dbPlatform = this.DbPlatform;
            dbPlatform = GetDatabasePlatform();
            PFTableBuilder tb = null;
            tb = new PFTableBuilder(dbPlatform);
            sql = tb.BuildTableCreateStatement(dt, this.ConnectionString);
            return sql;
        }
        /// <summary>
        /// Maps the provider named in the connection string to a DatabasePlatform by
        /// case-insensitive substring tests taken in order. The first match wins, and anything
        /// unmatched is the generic OLEDB platform. The text must appear as written, with no spaces
        /// around the equals sign. Example: "Provider=SQLOLEDB;Data Source=..." lowercases to
        /// contain "provider=sqloledb" and maps to MSSQLServer.
        /// </summary>
        private DatabasePlatform GetDatabasePlatform()
        {
            DatabasePlatform dbPlatform = this.DbPlatform;
            if ((this.ConnectionString.ToLower().Contains("provider=microsoft.ace.oledb".ToLower())) ||
                (this.ConnectionString.ToLower().Contains("provider=microsoft.jet.oledb".ToLower())))
            {
                dbPlatform = DatabasePlatform.MSAccess;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=oraoledb.oracle".ToLower()))
            {
                dbPlatform = DatabasePlatform.OracleNative;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=msdaora".ToLower()))
            {
                dbPlatform = DatabasePlatform.MSOracle;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=sqloledb".ToLower()))
            {
                dbPlatform = DatabasePlatform.MSSQLServer;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=ibmdadb2".ToLower()))
            {
                dbPlatform = DatabasePlatform.DB2;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=microsoft.sqlserver.ce.oledb.3.5".ToLower()))
            {
                dbPlatform = DatabasePlatform.SQLServerCE35;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=aseoledb"))
            {
                dbPlatform = DatabasePlatform.Sybase;
            }
            else if (this.ConnectionString.ToLower().Contains("provider=saoledb"))
            {
                dbPlatform = DatabasePlatform.SQLAnywhere;
            }
            else
            {
                dbPlatform = DatabasePlatform.OLEDB;
            }
            return dbPlatform;
        }
        /// <summary>
        /// Reads the TABLE_TYPE column of a Tables schema row and accepts only the value TABLE,
        /// ignoring case, so rows typed VIEW or SYSTEM TABLE give false.
        /// </summary>
        public bool TypeIsUserTable(DataRow dr)
        {
            bool blnRetVal = false;
            if(dr["TABLE_TYPE"].ToString().ToUpper() == "TABLE")
            {
                blnRetVal = true;
            }
            return blnRetVal;
        }
        /// <summary>
        /// Builds schema.table from a Tables schema row by column name, leaving out the schema when
        /// it is blank. If that lookup throws for any reason, positions 1 and 2 are used instead,
        /// as schema and name. Example: schema "sales" and name "Orders" give "sales.Orders"; an
        /// empty or all-space schema gives "Orders".
        /// </summary>
        public string GetFullTableName(DataRow dr)
        {
            bool blnRetry = false;
            string retVal = string.Empty;
            try
            {
                if (dr["TABLE_SCHEMA"].ToString().Trim().Length > 0)
                {
                    retVal = dr["TABLE_SCHEMA"].ToString() + "." + dr["TABLE_NAME"].ToString();
                }
                else
                {
                    retVal = dr["TABLE_NAME"].ToString();
                }
            }
            catch
            {
                blnRetry = true;
            }
            if (blnRetry == true)
            {
                if (dr[1].ToString().Trim().Length > 0)
                {
                    retVal = dr[1].ToString() + "." + dr[2].ToString();
                }
                else
                {
                    retVal = dr[2].ToString();
                }
            }
            return retVal;
        }
        /// <summary>
        /// Uses the same named-then-positional lookup as GetFullTableName, but returns catalog,
        /// schema and name separately, from positions 0, 1 and 2 on the fallback path; no value is
        /// trimmed or dropped.
        /// </summary>
        public TableNameQualifiers GetTableNameQualifiers(DataRow dr)
        {
            bool blnRetry = false;
            TableNameQualifiers retVal = new TableNameQualifiers();
            try
            {
                retVal.TableCatalog = dr["TABLE_CATALOG"].ToString();
                retVal.TableSchema = dr["TABLE_SCHEMA"].ToString();
                retVal.TableName = dr["TABLE_NAME"].ToString();
            }
            catch
            {
                blnRetry = true;
            }
            if (blnRetry == true)
            {
                retVal.TableCatalog = dr[0].ToString();
                retVal.TableSchema = dr[1].ToString();
                retVal.TableName = dr[2].ToString();
            }
            return retVal;
        }
        /// <summary>
        /// Joins schema and table name with a dot, taking newSchemaName when it is non-empty and
        /// the definition's owner otherwise. Example: owner "sales", newSchemaName "archive" and
        /// table "Orders" give "archive.Orders"; with newSchemaName null they give "sales.Orders".
        /// </summary>
        public string RebuildFullTableName(PFTableDef tabDef, string newSchemaName)
        {
            string tableName = string.Empty;
            string schemaName = string.Empty;
            if (string.IsNullOrEmpty(newSchemaName))
            {
                schemaName = tabDef.TableOwner;
            }
            else
            {
                schemaName = newSchemaName;
            }
            
            tableName = schemaName + '.' + tabDef.TableName;
            return tableName;
        }

        /// <summary>
        /// Uses the definition's owner as the schema, with no catalog.
        /// </summary>
        public bool TableExists(PFTableDef td)
        {
            return (this.TableExists(td.TableOwner, td.TableName));
        }
        public bool DropTable(PFTableDef td)
        {
            return (this.DropTable(td.TableOwner, td.TableName));
        }

        /// <summary>
        /// Splits on every dot. Two parts are schema and table, three are catalog, schema and
        /// table, and any other count, including one, passes the whole text as the table name.
        /// Example: "sales.Orders" checks schema "sales" and table "Orders", while "a.b.c.d" is
        /// looked up as a single name.
        /// </summary>
        public bool TableExists(string tableName)
        {
            bool tabExists = false;
            string[] fullName = tableName.Split('.');
            if (fullName.Length == 2)
            {
                tabExists = this.TableExists(string.Empty, fullName[0], fullName[1]);
            }
            else if (fullName.Length == 3)
            {
                tabExists = this.TableExists(fullName[0], fullName[1], fullName[2]);
            }
            else
            {
                tabExists = this.TableExists(string.Empty, string.Empty, tableName);
            }
            return tabExists;
        }
        public bool TableExists(string schemaName, string tableName)
        {
            return TableExists(string.Empty, schemaName, tableName);
        }
        /// <summary>
        /// Opens the shared connection if needed and leaves it open, then scans each row of the
        /// provider's Tables schema collection. Columns are chosen by position, not name: the third
        /// schema column is compared with tableName, the second with schemaName and the first with
        /// catalogName, all ignoring case. An empty schema or catalog matches any value, and the
        /// first full match returns true.
        /// </summary>
        public bool TableExists(string catalogName, string schemaName, string tableName)
        {
            bool retVal = false;
            string catalogNameToUse = !string.IsNullOrEmpty(catalogName) ? catalogName : string.Empty;
            string schemaNameToUse = !string.IsNullOrEmpty(schemaName) ? schemaName : string.Empty;
            string colName = "TABLE_NAME";
            string colSchema = "TABLE_SCHEMA";
            string colCatalog = "TABLE_CATALOG";
            if (!IsConnected)
            {
                this.OpenConnection();
            }
            // The Tables collection is not filtered on TABLE_TYPE here, so any row it lists, views
            // included, can count as a match.
            DataTable dt = _conn.GetSchema("Tables");
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn dc = dt.Columns[i];
                if(i == 0)
                {
                    colName = dc.ColumnName;
                }
                else if(i == 1)
                {
                    colSchema = dc.ColumnName;
                }
                else if(i == 2)
                {
                    colCatalog = dc.ColumnName;
                }
            }
            foreach (DataRow dr in dt.Rows)
            {
                if (dr[colCatalog].ToString().ToLower() == tableName.ToLower())
                {
                    if (schemaNameToUse == string.Empty ||
                        dr[colSchema].ToString().ToLower() == schemaName.ToLower())
                    {
                        if (catalogNameToUse == string.Empty ||
                            dr[colName].ToString().ToLower() == catalogName.ToLower())
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// Uses the same splitting rule as TableExists(string): two parts are schema and table,
        /// three add a catalog, and anything else is one table name.
        /// </summary>
        public bool DropTable(string tableName)
        {
            bool blnRetVal = false;
            string[] fullName = tableName.Split('.');
            if (fullName.Length == 2)
            {
                blnRetVal = this.DropTable(string.Empty, fullName[0], fullName[1]);
            }
            else if (fullName.Length == 3)
            {
                blnRetVal = this.DropTable(fullName[0], fullName[1], fullName[2]);
            }
            else
            {
                blnRetVal = this.DropTable(string.Empty, string.Empty, tableName);
            }
            return blnRetVal;
        }
        public bool DropTable(string schemaName, string tableName)
        {
            return this.DropTable(string.Empty, schemaName, tableName);
        }
        /// <summary>
        /// Drops the table only if TableExists finds it, writing "drop table" with only the
        /// non-empty qualifiers, then checks again. True means the table is gone afterwards or was
        /// never there; false means it still shows up. Example: ("", "sales", "Orders") runs "drop
        /// table sales.Orders". Any exception, from the lookup or the statement, is rethrown as a
        /// DataException carrying the formatted original message.
        /// </summary>
        public bool DropTable(string catalogName, string schemaName, string tableName)
        {
            bool blnRetVal = false;
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            string catalogNameToUse = !string.IsNullOrEmpty(catalogName) ? catalogName : string.Empty;
            string schemaNameToUse = !string.IsNullOrEmpty(schemaName) ? schemaName : string.Empty;
            string tableNameToUse = !string.IsNullOrEmpty(tableName) ? tableName : string.Empty;
            try
            {
                if (this.TableExists(catalogName, schemaName, tableName))
                {
                    sql.Length = 0;
                    sql.Append("drop table ");
                    if (catalogNameToUse != string.Empty)
                    {
                        sql.Append(catalogNameToUse);
                        sql.Append(".");
                    }
                    if (schemaNameToUse != string.Empty)
                    {
                        sql.Append(schemaNameToUse);
                        sql.Append(".");
                    }
                    sql.Append(tableNameToUse);
                    // RunNonQuery needs an open connection; the TableExists call just before has
                    // opened it if it was closed.
                    this.RunNonQuery(sql.ToString(), CommandType.Text);
                    if (this.TableExists(catalogName, schemaName, tableName))
                    {
                        blnRetVal = false;
                    }
                    else
                    {
                        blnRetVal = true;
                    }
                }
                else
                {
                    blnRetVal = true;
                }
            }
            catch (Exception ex)
            {
                _msg.Length = 0;
                _msg.Append("Drop table operation invalid or syntax incorrect for this OLEDB driver: Error Message: ");
                _msg.Append(PFTextObjects.PFTextProcessor.FormatErrorMessage(ex));
                throw new DataException(_msg.ToString());
            }
            return blnRetVal;
        }

        /// <summary>
        /// Copies the stored connection string into the shared connection and opens it. The
        /// connection must be closed, because ADO.NET rejects a ConnectionString change on an open
        /// connection; callers in this class check the state first.
        /// </summary>
        public void OpenConnection()
        {
            _conn.ConnectionString = _connectionString;
            _conn.Open();
        }
        /// <summary>
        /// Only an Open connection is closed, so a second call, or a call before any open, changes
        /// nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (_conn.State == ConnectionState.Open)
                _conn.Close();
        }

        /// <summary>
        /// Runs the remembered SQL with the remembered command type; an empty or whitespace-only
        /// query is rejected before the database is touched.
        /// </summary>
        public DbDataReader RunQueryDataReader()
        {
            if (_sqlQuery.Trim().Length == 0)
                throw new Exception("You must specify a SQL query to execute.");
            return RunQueryDataReader(_sqlQuery, _commandType);
        }
        /// <summary>
        /// Configures the shared command and stores the query and type so the parameterless
        /// overload repeats them. ExecuteReader needs the connection already open, and the returned
        /// reader keeps using that connection, so the caller closes the reader when done.
        /// </summary>
        public DbDataReader RunQueryDataReader(string sqlQuery, CommandType pCommandType)
        {
            _cmd.Connection = _conn;
            _cmd.CommandType = pCommandType;
            _cmd.CommandTimeout = _commandTimeout;
            _cmd.CommandText = sqlQuery;
            _commandType = pCommandType;
            _sqlQuery = sqlQuery;
            OleDbDataReader dr = _cmd.ExecuteReader();
            return dr;
        }

        /// <summary>
        /// Repeats the remembered query and command type.
        /// </summary>
        public DataSet RunQueryDataSet()
        {
            return RunQueryDataSet(_sqlQuery, _commandType);
        }
        /// <summary>
        /// FillSchema first copies the source's column definitions, such as types, lengths and
        /// primary key, into the DataSet, and Fill then loads the rows into those tables. The data
        /// adapter opens the connection itself when it is closed and closes it again afterwards, so
        /// no prior OpenConnection is needed here.
        /// </summary>
        public DataSet RunQueryDataSet(string sqlQuery, CommandType pCommandType)
        {
            OleDbDataAdapter da = new OleDbDataAdapter();
            DataSet ds = new DataSet();
            _cmd.Connection = _conn;
            _cmd.CommandType = pCommandType;
            _cmd.CommandTimeout = _commandTimeout;
            _cmd.CommandText = sqlQuery;
            _commandType = pCommandType;
            _sqlQuery = sqlQuery;
            da.SelectCommand = _cmd;
            da.FillSchema(ds, SchemaType.Source);
            da.Fill(ds);
            return ds;
        }

        public DataTable RunQueryDataTable()
        {
            return RunQueryDataTable(_sqlQuery, _commandType);
        }
        /// <summary>
        /// Follows the same steps as RunQueryDataSet, but FillSchema and Fill target one DataTable,
        /// so only the first result set is kept.
        /// </summary>
        public DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType)
        {
            OleDbDataAdapter da = new OleDbDataAdapter();
            DataTable tab = new DataTable();
            _cmd.Connection = _conn;
            _cmd.CommandType = pCommandType;
            _cmd.CommandTimeout = _commandTimeout;
            _cmd.CommandText = sqlQuery;
            _commandType = pCommandType;
            _sqlQuery = sqlQuery;
            da.SelectCommand = _cmd;
            da.FillSchema(tab, SchemaType.Source);
            da.Fill(tab);
            return tab;
        }

        public int RunNonQuery()
        {
            return RunNonQuery(_sqlQuery, _commandType);
        }
        /// <summary>
        /// Runs the text on a new command bound to the shared connection, leaving the shared
        /// command, the remembered query and the stored command type untouched. The connection must
        /// already be open. Returns the affected-row count, which ADO.NET gives as -1 for
        /// statements such as CREATE or DROP.
        /// </summary>
        public int RunNonQuery(string sqlText, CommandType pCommandType)
        {
            int nonQueryCount = -1;
            OleDbCommand cmd = new OleDbCommand(sqlText, _conn);
            cmd.CommandTimeout = _commandTimeout;
            nonQueryCount = cmd.ExecuteNonQuery();
            return nonQueryCount;
        }

        public DataTable ConvertDataReaderToDataTable(DbDataReader rdr)
        {
            return ConvertDataReaderToDataTable(rdr, "Table");
        }
        /// <summary>
        /// Builds one DataColumn per row of the reader's schema table, then reads every remaining
        /// row into the table by position. String columns keep the provider's ColumnSize as
        /// MaxLength, and every other type gets -1, meaning no limit. The reader is left at its
        /// end, so it cannot be read again after this call.
        /// </summary>
        public DataTable ConvertDataReaderToDataTable(DbDataReader rdr, string tableName)
        {
            DataTable schemaTable = rdr.GetSchemaTable();
            DataTable resultTable = new DataTable();
            resultTable.TableName = tableName;

            var columns = new System.Collections.Generic.List<DataColumn>();

            if (schemaTable != null)
            {
                // A DataReader has a special method that returns a DataTable that you can use as the 
                // basis for your schema:

                // Read schema information about each column and 
                // add corresponding columns to the Table so the DataReader can be loaded into the 
                // table.
                foreach (DataRow dataRow in schemaTable.Rows)
                {
                    // Create a new DataColumn using schema information. 
                    string columnName = Convert.ToString(dataRow["ColumnName"]);

                    DataColumn dataColumn = new DataColumn(columnName, (Type)dataRow["DataType"]);
                    // Unique becomes a constraint on the table, so duplicate values in such a
                    // column make Rows.Add throw a ConstraintException while loading.
                    dataColumn.Unique = (bool)dataRow["IsUnique"];
                    dataColumn.AllowDBNull = (bool)dataRow["AllowDBNull"];
                    dataColumn.AutoIncrement = (bool)dataRow["IsAutoIncrement"];
                    if (dataColumn.DataType.FullName == "System.String")
                    {
                        dataColumn.MaxLength = (int)dataRow["ColumnSize"];
                    }
                    else
                    {
                        dataColumn.MaxLength = -1;
                    }

                    columns.Add(dataColumn);
                    resultTable.Columns.Add(dataColumn);
                }
            }

            // Read rows from DataReader and add to data table 
            while (rdr.Read())
            {
                DataRow dataRow = resultTable.NewRow();
                for (int i = 0; i < columns.Count; i++)
                {
                    // Values go by ordinal, so columns[i] must line up with reader field i; both
                    // follow the schema table's row order.
                    dataRow[columns[i]] = rdr[i];
                }
                resultTable.Rows.Add(dataRow);
            }
            return resultTable;
        }

        /// <summary>
        /// Converts the reader to a table and sends it through PFDataProcessor as table 1.
        /// </summary>
        public void ProcessDataReader(DbDataReader rdr)
        {
            ProcessDataTable(ConvertDataReaderToDataTable(rdr), 1);
        }
        /// <summary>
        /// Passes each table with its zero-based index, so the first table is number 0 here, while
        /// the single-table overloads use 1.
        /// </summary>
        public void ProcessDataSet(DataSet ds)
        {
            for (int i = 0; i <= ds.Tables.Count - 1; i += 1)
            {
                ProcessDataTable(ds.Tables[i], i);
            }
        }
        public void ProcessDataTable(DataTable tab)
        {
            ProcessDataTable(tab, 1);
        }
        /// <summary>
        /// Each call builds a new PFDataProcessor and hooks OutputResults to it, so rows reach
        /// subscribers of returnResult while ProcessDataTable runs.
        /// </summary>
        private void ProcessDataTable(DataTable tab, int tableNumber)
        {
            PFDataProcessor dp = new PFDataProcessor();
            dp.returnResult += new PFDataProcessor.ResultDelegate(OutputResults);
            dp.ProcessDataTable(tab);
        }

        public void ImportDataFromDataTable(DataTable dt)
        {
            ImportDataFromDataTable(dt, 1);
        }
        /// <summary>
        /// Inserts every row of dt into the database table of the same name. A "select *" on
        /// dt.TableName gives OleDbCommandBuilder the columns it needs to write an INSERT, so that
        /// table must already exist. Rows are copied into dtTarget, a schema-only clone of dt. Guid
        /// columns become 36-character strings there when the provider lists no Guid type, and the
        /// adapter then inserts the rows one at a time.
        /// </summary>
        public void ImportDataFromDataTable(DataTable dt, int updateBatchSize)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Length = 0;
            sql.Append("select * from ");
            // The table name goes into the SQL text as it stands, so it must already be in a form
            // the provider accepts.
            sql.Append(dt.TableName);
            OleDbCommand cmd = new OleDbCommand(sql.ToString(), _conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = _commandTimeout;
            // Clone copies columns and constraints but no rows, so column types in dtTarget can
            // still be changed before rows are added.
            DataTable dtTarget = dt.Clone();
            OleDbDataAdapter da = new OleDbDataAdapter(cmd);
            // The SQL Server CE provider is refused before any database work, with the connection
            // string included in the message.
            if (this.ConnectionString.ToLower().Contains("sqlserver.ce.oledb"))
            {
                _msg.Length = 0;
                _msg.Append("Do not use the SQL Server CE OLEDB provider to import data from a DataTable. Use the .NET provider for SQL Server CE instead. \r\n");
                _msg.Append("Connection string for this connection is \r\n");
                _msg.Append(this.ConnectionString);
                throw new DataException(_msg.ToString());
            }
            // Fetches the provider's type list on a separate connection; if that list is empty,
            // only System.String is returned.
            string[] supportedDataTypes = GetSupportedDataTypes();
            // Runs before any row is copied, because a column's DataType cannot change once its
            // table holds rows.
            bool fixedDataTypes = FixColumnDataTypes(dt, dtTarget, supportedDataTypes);
            da.SelectCommand = cmd;
            OleDbCommandBuilder cb = new OleDbCommandBuilder(da);
            // GetInsertCommand reads the table's columns through the select command set just
            // above.
            da.InsertCommand = cb.GetInsertCommand();
            string insertSql = string.Empty;
            // The builder produces DEFAULT VALUES text when it has no column to put in the INSERT.
            // In that case an explicit INSERT naming every dt column is built instead, with one
            // unnamed ? parameter per column bound by SourceColumn, so each row's values are taken
            // by column name.
            if (da.InsertCommand.CommandText.ToLower().Contains("default values"))
            {
                insertSql = this.BuildInsertScript(dt);
                da.InsertCommand = null;
                da.InsertCommand = new OleDbCommand(insertSql, _conn);
                // OLE DB parameters are positional, so adding them in column order matches the ?
                // placeholders written by BuildInsertScript.
                for (int p = 0; p < dt.Columns.Count; p++)
                {
                    OleDbParameter insParm = new OleDbParameter();
                    insParm.SourceColumn = dt.Columns[p].ColumnName;
                    da.InsertCommand.Parameters.Add(insParm);
                }
            }
            // Conduct this test for Access, Sybase, anyone else whose database provider flags "Value" as a reserved word.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                // The check ignores case, so Value and VALUE are refused too, and it runs before
                // any row is copied or sent.
                if (dt.Columns[i].ColumnName.ToLower() == "value")
                {
                    _msg.Length = 0;
                    _msg.Append("Column name ");
                    _msg.Append(dt.Columns[i].ColumnName);
                    _msg.Append(" is invalid. Please choose another name for the column.");
                    throw new DataException(_msg.ToString());
                }
            }
            // Without a type change, each row's ItemArray is copied straight across; with one,
            // FixColumnDataValues converts the affected values to strings.
            if(!fixedDataTypes)
            {
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    DataRow drSource = dt.Rows[j];
                    DataRow drTarget = dtTarget.NewRow();
                    // Setting ItemArray assigns values by position, which works because Clone
                    // keeps dt's column order.
                    drTarget.ItemArray = drSource.ItemArray;
                    dtTarget.Rows.Add(drTarget);
                }
            }
            else
            {
                this.FixColumnDataValues(dt, dtTarget, supportedDataTypes);
            }
            // The OLE DB adapter only supports a batch size of 1, which sends one INSERT per row.
            // The rows are new in dtTarget, so Update inserts every one of them. AcceptChanges
            // afterwards marks them unchanged.
            da.UpdateBatchSize = 1;
            da.Update(dtTarget);
            dtTarget.AcceptChanges();
        }
        /// <summary>
        /// Writes an INSERT that lists every column unquoted and has one ? placeholder per column.
        /// Example: a table T with columns A and B gives "INSERT INTO T (A, B) VALUES (?, ?)".
        /// </summary>
        private string BuildInsertScript(DataTable table)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            int i = 0;
            int lastColumnIndex = table.Columns.Count - 1;
            sql.Length = 0;
            sql.Append("INSERT INTO ");
            sql.Append(table.TableName);
            sql.Append(" ");
            for (i = 0; i <= lastColumnIndex; i += 1)
            {
                if (i == 0)
                    sql.Append("(");
                DataColumn dataColumn = table.Columns[i];
                sql.Append(dataColumn.ColumnName);
                if (i < lastColumnIndex)
                    sql.Append(", ");
                else
                    sql.Append(")");
            }
            sql.Append(" VALUES ");
            for (i = 0; i <= lastColumnIndex; i += 1)
            {
                if (i == 0)
                    sql.Append("(");
                sql.Append("?");
                if (i < lastColumnIndex)
                    sql.Append(", ");
                else
                    sql.Append(")");
            }
            return sql.ToString();
        }
        /// <summary>
        /// Opens a separate connection from the connection string, reads the provider's DataTypes
        /// schema collection and returns its DataType column, which holds .NET type names such as
        /// System.Int32. If no rows come back, the single entry System.String is returned instead.
        /// An error is rethrown after the finally block closes and disposes the connection.
        /// </summary>
        private string[] GetSupportedDataTypes()
        {
            string[] retVal = null;
            OleDbConnection cn = new OleDbConnection(this.ConnectionString);
            int i = -1;
            try
            {
                cn.Open();
                DataTable tab = cn.GetSchema("DataTypes");
                if (tab.Rows != null && tab.Rows.Count > 0)
                {
                    retVal = new string[tab.Rows.Count];
                    foreach (DataRow row in tab.Rows)
                    {
                        i += 1;
                        retVal[i] = row["DataType"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (retVal == null)
                {
                    retVal = new string[1];
                    retVal[0] = "System.String";
                }
                if (cn != null)
                {
                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
                    }
                }
                cn.Dispose();
                cn = null;
            }
            return retVal;
        }
        /// <summary>
        /// Makes a linear, case-sensitive match of a full type name against the list; an empty list
        /// gives false.
        /// </summary>
        private bool DataTypeIsSupported(string dataTypeFullName, string[] supportedTypes)
        {
            bool blnRetVal = false;
            for (int i = 0; i < supportedTypes.Length; i++)
            {
                if (dataTypeFullName == supportedTypes[i])
                {
                    blnRetVal = true;
                    break;
                }
            }
            return blnRetVal;
        }
        /// <summary>
        /// Only Guid is handled. A Guid column the provider does not list becomes a string column
        /// in dbTable with MaxLength 36, the length of a Guid written as 32 hex digits plus 4
        /// hyphens. Other unlisted types keep their type. Returns true when at least one column was
        /// changed, which tells the caller to copy rows through FixColumnDataValues.
        /// </summary>
        private bool FixColumnDataTypes(DataTable dt, DataTable dbTable, string[] supportedTypes)
        {
            bool blnRetVal = false;
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if (!DataTypeIsSupported(dt.Columns[i].DataType.FullName, supportedTypes))
                {
                    if (dt.Columns[i].DataType.FullName == "System.Guid")
                    {
                        // Columns are matched by index, which works because dbTable is a clone of
                        // dt.
                        dbTable.Columns[i].DataType = System.Type.GetType("System.String");
                        dbTable.Columns[i].MaxLength = 36;
                        blnRetVal = true;
                    }
                }
            }
            return blnRetVal;
        }
        /// <summary>
        /// Copies every row of dt into dbTable. Each value of an unlisted type is turned into its
        /// string form with Convert.ToString, and all other values are copied as they are. A Guid
        /// becomes its 36-character text; a DBNull value becomes an empty string, since DBNull's
        /// string form is empty.
        /// </summary>
        private void FixColumnDataValues(DataTable dt, DataTable dbTable, string[] supportedTypes)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow drNew = dbTable.NewRow();
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    if (!DataTypeIsSupported(dt.Columns[j].DataType.FullName, supportedTypes))
                    {
                        drNew[j] = Convert.ToString(dt.Rows[i][j]);
                    }
                    else
                    {
                        drNew[j] = dt.Rows[i][j];
                    }
                }
                dbTable.Rows.Add(drNew);
            }
        }
        
        /// <summary>
        /// The reader is first read to its end into a table, then exported like any other table.
        /// </summary>
        public void ExtractDelimitedDataFromDataReader(DbDataReader rdr, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            ExtractDelimitedDataFromTable(ConvertDataReaderToDataTable(rdr), columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }
        /// <summary>
        /// Each export builds a new PFDataExporter and hooks OutputResultsAsString, so each
        /// produced line is raised on returnResultAsString during the call.
        /// </summary>
        public void ExtractDelimitedDataFromDataSet(DataSet ds, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            PFDataExporter de = new PFDataExporter();
            de.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            de.ExtractDelimitedDataFromDataSet(ds, columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }
        public void ExtractDelimitedDataFromTable(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            PFDataExporter de = new PFDataExporter();
            de.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            de.ExtractDelimitedDataFromTable(tab, columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }

        /// <summary>
        /// Uses the same reader-to-table step as the delimited export, followed by a fixed-length
        /// export.
        /// </summary>
        public void ExtractFixedLengthDataFromDataReader(DbDataReader rdr, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            ExtractFixedLengthDataFromTable(ConvertDataReaderToDataTable(rdr), lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }
        public void ExtractFixedLengthDataFromDataSet(DataSet ds, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            PFDataExporter de = new PFDataExporter();
            de.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            de.ExtractFixedLengthDataFromDataSet(ds, lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }
        public void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            PFDataExporter de = new PFDataExporter();
            de.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(OutputResultsAsString);
            de.ExtractFixedLengthDataFromTable(tab, lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }

        /// <summary>
        /// Forwards a row only when there is a subscriber; otherwise the row is dropped.
        /// </summary>
        private void OutputResults(DataColumnCollection cols, DataRow data, int tableNumber)
        {
            if (this.returnResult != null)
            {
                this.returnResult(cols, data, tableNumber);
            }
        }
        /// <summary>
        /// Passes text lines through the same way; with no subscriber the lines are dropped.
        /// </summary>
        private void OutputResultsAsString(string outputLine, int tableNumber)
        {
            if (this.returnResultAsString != null)
            {
                this.returnResultAsString(outputLine, tableNumber);
            }
        }

        /// <summary>
        /// XML loading goes to a new PFDataProcessor and each save goes to a new PFDataExporter, so
        /// nothing is kept on this object.
        /// </summary>
        public DataTable LoadXmlFileToDataTable(string filePath)
        {
            PFDataProcessor pdp = new PFDataProcessor();
            return pdp.LoadXmlFileToDataTable(filePath);
        }
        public DataSet LoadXmlFileToDataSet(string filePath)
        {
            PFDataProcessor pdp = new PFDataProcessor();
            return pdp.LoadXmlFileToDataSet(filePath);
        }
        /// <summary>
        /// The reader overloads read the whole reader into a table first, so the reader is used up
        /// afterwards.
        /// </summary>
        public void SaveDataReaderToXmlFile(DbDataReader rdr, string filePath)
        {
            DataTable tab = this.ConvertDataReaderToDataTable(rdr);
            this.SaveDataTableToXmlFile(tab, filePath);
        }
        public void SaveDataReaderWithSchemaToXmlFile(DbDataReader rdr, string filePath)
        {
            DataTable tab = this.ConvertDataReaderToDataTable(rdr);
            this.SaveDataTableWithSchemaToXmlFile(tab, filePath);
        }
        public void SaveDataReaderToXmlSchemaFile(DbDataReader rdr, string filePath)
        {
            DataTable tab = this.ConvertDataReaderToDataTable(rdr);
            this.SaveDataTableToXmlSchemaFile(tab, filePath);
        }
        public void SaveDataTableToXmlFile(DataTable dt, string filePath)
        {
            PFDataExporter pde = new PFDataExporter();
            pde.ExportDataTableToXmlFile(dt, filePath);
        }
        public void SaveDataTableWithSchemaToXmlFile(DataTable dt, string filePath)
        {
            PFDataExporter pde = new PFDataExporter();
            pde.ExportDataTableWithSchemaToXmlFile(dt, filePath);
        }
        public void SaveDataTableToXmlSchemaFile(DataTable dt, string filePath)
        {
            PFDataExporter pde = new PFDataExporter();
            pde.ExportDataTableToXmlSchemaFile(dt, filePath);
        }
        public void SaveDataSetToXmlFile(DataSet ds, string filePath)
        {
            PFDataExporter pde = new PFDataExporter();
            pde.ExportDataSetToXmlFile(ds, filePath);
        }
        public void SaveDataSetWithSchemaToXmlFile(DataSet ds, string filePath)
        {
            PFDataExporter pde = new PFDataExporter();
            pde.ExportDataSetWithSchemaToXmlFile(ds, filePath);
        }
        public void SaveDataSetToXmlSchemaFile(DataSet ds, string filePath)
        {
            PFDataExporter pde = new PFDataExporter();
            pde.ExportDataSetToXmlSchmaFile(ds, filePath);
        }

        /// <summary>
        /// Passes null patterns, leaving include and exclude filtering to PFTableDefinitions.
        /// </summary>
        public PFList<PFTableDef> GetTableList()
        {
            return GetTableList(null, null);
        }
        public PFList<PFTableDef> GetTableList(string[] includePatterns, string[] excludePatterns)
        {
            PFTableDefinitions tdef = new PFTableDefinitions();
            // This provider is passed in so PFTableDefinitions can reach the database through it.
            return tdef.GetTableList(this, includePatterns, excludePatterns);
        }
        public PFList<PFTableDef> ConvertTableDefs(PFList<PFTableDef> tableDefs, string newSchemaName)
        {
            PFTableDefinitions tdef = new PFTableDefinitions();
            return tdef.ConvertTableDefs(tableDefs, this, newSchemaName);
        }
        /// <summary>
        /// Defaults to not dropping existing tables before creating them.
        /// </summary>
        public int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs)
        {
            return CreateTablesFromTableDefs(tableDefs, false);
        }
        public int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs, bool dropBeforeCreate)
        {
            PFTableDefinitions tdef = new PFTableDefinitions();
            return tdef.CreateTablesFromTableDefs(this, tableDefs, dropBeforeCreate);
        }
        /// <summary>
        /// Passes null include and exclude patterns and this object on to PFTableDefinitions
        /// together with sourceDatabase.
        /// </summary>
        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, string newSchemaName, bool dropBeforeCreate)
        {
            return CopyTableDataFromTableDefs(sourceDatabase, null, null, newSchemaName, dropBeforeCreate);
        }
        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, string[] tableIncludePatterns, string[] tableExcludePatterns, string newSchemaName, bool dropBeforeCreate)
        {
            PFTableDefinitions tdef = new PFTableDefinitions();
            return tdef.CopyTableDataFromTableDefs(sourceDatabase, tableIncludePatterns, tableExcludePatterns, this, newSchemaName, dropBeforeCreate);
        }

        /// <summary>
        /// Signature of returnResultAsString handlers: one output line and the table number it
        /// belongs to.
        /// </summary>
        public delegate void ResultAsStringDelegate(string outputLine, int tabNumber);
        /// <summary>
        /// Signature of returnResult handlers: the table's columns, one row and the table number.
        /// </summary>
        public delegate void ResultDelegate(DataColumnCollection columns, DataRow data, int tabNumber);
    }
}
