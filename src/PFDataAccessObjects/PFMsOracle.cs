/*
 * Wraps a System.Data.OracleClient connection and one shared OracleCommand behind the
 * IDatabaseProvider members. Callers can open a connection, run queries into readers, DataSets or
 * DataTables, create, test and drop tables, and bulk insert rows. The connection string is parsed
 * into DataSource, Username and Password when it is assigned, or built from them on first read.
 * OpenConnection must run before any query or table check that executes on the shared command.
 * Query methods that take SQL text also store it and its command type, so the parameterless
 * overloads rerun the last statement. Row processing, extracts and XML files are handed to
 * PFDataProcessor, PFDataExporter and PFTableDefinitions, and per-row and per-line results come
 * back to callers through the returnResult and returnResultAsString events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Xml.Schema;
using PFDataAccessObjects;
using PFCollectionsObjects;
using System.Data.OracleClient;


namespace PFDataAccessObjects
{
    /// <summary>
    /// Each instance holds one connection, one command and mutable query settings that every method
    /// reads and writes, so calls on one instance share and overwrite that state.
    /// </summary>
    public class PFMsOracle : IDatabaseProvider
    {

        /// <summary>
        /// Holds only the result of the last IsConnected read; the property recomputes it from the
        /// connection state every time.
        /// </summary>
        private bool _isConnected = false;
        #region Events

        /// <summary>
        /// Raised through OutputResults for each row that PFDataProcessor reports from
        /// ProcessDataReader, ProcessDataSet or ProcessDataTable; nothing is raised when no handler
        /// is attached.
        /// </summary>
        public event ResultDelegate returnResult;
        /// <summary>
        /// Raised through OutputResultsAsString for each formatted line from the delimited and
        /// fixed-length extract methods.
        /// </summary>
        public event ResultAsStringDelegate returnResultAsString;

        /// <summary>
        /// tabNumber is the table number passed back by the processor that produced the row.
        /// </summary>
        public delegate void ResultDelegate(DataColumnCollection columns, DataRow data, int tabNumber);
        public delegate void ResultAsStringDelegate(string outputLine, int tabNumber);

        #endregion Events

        #region Properties
        public DatabasePlatform DbPlatform
        {
            get { return _dbPlatform; }
        }

        /// <summary>
        /// Scratch buffer reused to build error messages, such as the invalid-column message in
        /// ImportDataFromDataTable.
        /// </summary>
        private StringBuilder _msg = new StringBuilder();
        private StringBuilder _str = new StringBuilder();
        /// <summary>
        /// Fixed to MSOracle and passed to PFTableBuilder to choose the platform for generated
        /// CREATE TABLE scripts.
        /// </summary>
        private DatabasePlatform _dbPlatform = DatabasePlatform.MSOracle;
        /// <summary>
        /// Created once per instance and reused; OpenConnection reassigns its connection string
        /// before each open.
        /// </summary>
        private System.Data.OracleClient.OracleConnection _conn = new OracleConnection();

        public System.Data.Common.DbConnection Connection
        {
            get { return (System.Data.Common.DbConnection)_conn; }
        }
        /// <summary>
        /// Shared by the reader, DataSet and DataTable query methods and by TableExists, which
        /// binds its parameters on it and clears them afterwards.
        /// </summary>
        private System.Data.OracleClient.OracleCommand _cmd = new System.Data.OracleClient.OracleCommand();

        public System.Data.Common.DbCommand Command
        {
            get { return (System.Data.Common.DbCommand)_cmd; }
        }
        /// <summary>
        /// Last command type used; the query methods overwrite it with the type they are called
        /// with.
        /// </summary>
        private CommandType _commandType = CommandType.Text;

        public CommandType CommandType
        {
            get { return _commandType; }
            set { _commandType = value; }
        }
        /// <summary>
        /// Seconds applied to every command created or reused here; defaults to 300.
        /// </summary>
        private int _commandTimeout = 300;

        public int CommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }

        /// <summary>
        /// Last SQL text run through a query method, reused by the parameterless overloads.
        /// </summary>
        private string _sqlQuery = string.Empty;

        public string SQLQuery
        {
            get { return _sqlQuery; }
            set { _sqlQuery = value; }
        }

        private string _dataSource = string.Empty;

        /// <summary>Use this property to set the name of the Microsoft Oracle named instance.
        /// It's the text you identifies it in the TNSNAMES.ORA file</summary>

        public string DataSource
        {
            get { return _dataSource; }
            set { _dataSource = value; }
        }

        /// <summary>
        /// When true, BuildConnectionString ignores Username and writes "/" as the user id, the
        /// Oracle form for operating-system authentication.
        /// </summary>
        private bool _useIntegratedSecurity = true;

        public bool UseIntegratedSecurity
        {
            get { return _useIntegratedSecurity; }
            set { _useIntegratedSecurity = value; }
        }

        private string _username = string.Empty;

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        private string _password = string.Empty;

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        private string _connectionString = string.Empty;

        /// <summary>
        /// Reads are lazy: a blank stored string is built from DataSource, Username, Password and
        /// UseIntegratedSecurity and then cached. Later changes to those properties have no effect
        /// until ConnectionString is set to an empty string. Writes of a non-blank string are
        /// parsed back into those properties.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (_connectionString.Trim().Length == 0)
                {
                    BuildConnectionString();
                }

                return _connectionString;
            }
            set
            {
                _connectionString = value;
                // A blank value is stored but not parsed, which clears the cache so the next read
                // rebuilds the string.
                if (_connectionString.Trim().Length > 0)
                {
                    ParseConnectionString();
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                // Recomputed on every read, so a call to CloseConnection is reflected at once.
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

        public string CurrentConnectionState
        {
            get
            {
                // Defaults to Closed, so the text "Closed" is returned when no connection object
                // exists.
                ConnectionState state = ConnectionState.Closed;

                if (_conn != null)
                {
                    state = _conn.State;
                }

                return state.ToString();
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Leaves every setting at its default: an empty data source, integrated security on, a
        /// 300-second timeout and text commands.
        /// </summary>
        public PFMsOracle()
            : base()
        {

        }

        /// <summary>
        /// This constructor sets the data source only. It will use integrate security,
        /// using the currently signed in user's credentials.
        /// </summary>
        /// <param name="dataSource"></param>
        public PFMsOracle(string dataSource)
            : base()
        {
            // Only DataSource is set; with UseIntegratedSecurity still true, the built connection
            // string uses "/" as its user id.
            this.DataSource = dataSource;
        }

        #endregion Constructors

        #region Properties Methods

        /// <summary>
        /// Copies values out of the assigned string only when they are non-blank, so an omitted key
        /// leaves the existing property value in place. UseIntegratedSecurity is not changed by
        /// parsing.
        /// </summary>
        private void ParseConnectionString()
        {
            OracleConnectionStringBuilder cSB;

            if (_connectionString.Trim().Length > 0)
            {
                cSB = new OracleConnectionStringBuilder(_connectionString.Trim());

                if (cSB.DataSource.Trim().Length > 0)
                {
                    _dataSource = cSB.DataSource.Trim();
                }

                // A user id of "/" is the operating-system authentication form and is stored as
                // "/"; any other non-blank id is trimmed before it is stored.
                if (cSB.UserID.Trim() != "/")
                {
                    if (cSB.UserID.Trim().Length > 0)
                    {
                        _username = cSB.UserID.Trim();
                    }
                }
                else
                {
                    _username = "/";
                }

                // The password is copied without trimming, unlike the data source and the user id.
                if (cSB.Password.Length > 0)
                {
                    _password = cSB.Password;
                }
            }
        }

        /// <summary>
        /// Example: DataSource "ORCL", UseIntegratedSecurity false, Username " appuser " and
        /// Password "pw" yield Data Source=ORCL, User ID=appuser and Password=pw. With integrated
        /// security on, User ID becomes "/" whatever Username holds.
        /// </summary>
        private void BuildConnectionString()
        {
            OracleConnectionStringBuilder cSB = new OracleConnectionStringBuilder();

            if (DataSource.Trim().Length > 0)
            {
                cSB.DataSource = DataSource;
            }
            else
            {
                cSB.DataSource = string.Empty;
            }

            if (!UseIntegratedSecurity)
            {
                if (Username.Trim().Length > 0)
                {
                    cSB.UserID = Username.Trim();
                }
                else
                {
                    cSB.UserID = string.Empty;
                }
            }
            else
            {
                cSB.UserID = "/";
            }

            // The password is added whenever it is non-empty, even under integrated security.
            if (Password.Length > 0)
            {
                cSB.Password = Password;
            }

            // Cached in the backing field, so the ConnectionString getter returns it without
            // rebuilding.
            _connectionString = cSB.ToString();
        }

        #endregion Properties Methods

        #region Table Methods

        public bool CreateTable(DataTable dt)
        {
            string createScript = string.Empty;
            return CreateTable(dt, out createScript);
        }

        /// <summary>
        /// Generates the script through BuildTableCreateStatement, opens the connection if needed
        /// and runs the script. Any failure sets results to false and is rethrown, so the method
        /// only ever returns true. createScript is assigned only after the script has been
        /// generated.
        /// </summary>
        public bool CreateTable(DataTable dt, out string createScript)
        {
            bool results = true;
            string comTxt = string.Empty;

            try
            {
                comTxt = BuildTableCreateStatement(dt);
                createScript = comTxt;

                // Unlike the query methods, table creation opens a closed connection itself,
                // following the connection string rules of OpenConnection.
                if (_conn.State != ConnectionState.Open)
                {
                    OpenConnection();
                }

                // RunNonQuery runs the script on its own command, so the shared command, SQLQuery
                // and CommandType are left unchanged here.
                RunNonQuery(comTxt, CommandType.Text);
                results = true;
            }
            catch (OracleException oEx)
            {
                results = false;
                throw oEx;
            }
            catch (Exception ex)
            {
                results = false;
                throw ex;
            }

            return results;
        }

        /// <summary>
        /// tableName must be schema-qualified because it is compared with OWNER || '.' ||
        /// OBJECT_NAME. For example, "hr.emp" matches owner HR and object EMP, while a bare "emp"
        /// never matches. Views count as existing, and the connection must already be open.
        /// </summary>
        public bool TableExists(string tableName)
        {
            StringBuilder buf = new StringBuilder();
            int cnt = -1;
            OracleDataReader rdr = null;

            buf.Length = 0;

            buf.Append("select count(*) as numRows");
            buf.Append(" from all_objects");
            buf.Append(" where object_type in ('TABLE','VIEW')");
            // The bound value is uppercased in SQL, so lowercase input matches names stored in
            // uppercase, while names stored in mixed case do not match.
            buf.Append(" and (OWNER || '.' || OBJECT_NAME) = upper(:tableName)");

            // Parameters are bound on the shared command, so any left from earlier calls are
            // cleared first. They are cleared again after execution so later queries through the
            // same command do not carry them.
            _cmd.Parameters.Clear();
            _cmd.Parameters.Add(new OracleParameter("tableName", (object)tableName ?? DBNull.Value));
            // Running through RunQueryDataReader also overwrites SQLQuery and CommandType with
            // this lookup.
            rdr = (OracleDataReader)RunQueryDataReader(buf.ToString(), CommandType.Text);
            _cmd.Parameters.Clear();

            // COUNT(*) yields one row; cnt stays -1 only if no row is read, and that also returns
            // false.
            if (rdr.HasRows)
            {
                rdr.Read();
                cnt = Convert.ToInt32(rdr[0].ToString());
            }
            // Closed here because the caller never receives this reader.
            rdr.Close();

            if (cnt > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches owner and object name separately, both uppercased in SQL; for example ("hr",
        /// "emp") finds HR.EMP as a table or a view.
        /// </summary>
        public bool TableExists(string schemaName, string tableName)
        {
            StringBuilder buf = new StringBuilder();
            int cnt = -1;
            OracleDataReader rdr = null;

            buf.Length = 0;

            buf.Append("select count(*) as numRows");
            buf.Append(" from all_objects");
            buf.Append(" where object_type in ('TABLE','VIEW')");
            buf.Append(" and object_name = upper(:tableName)");
            buf.Append(" and owner = upper(:schemaName)");

            _cmd.Parameters.Clear();
            _cmd.Parameters.Add(new OracleParameter("tableName", (object)tableName ?? DBNull.Value));
            _cmd.Parameters.Add(new OracleParameter("schemaName", (object)schemaName ?? DBNull.Value));
            rdr = (OracleDataReader)RunQueryDataReader(buf.ToString(), CommandType.Text);
            _cmd.Parameters.Clear();

            if (rdr.HasRows)
            {
                rdr.Read();
                cnt = Convert.ToInt32(rdr[0].ToString());
            }
            rdr.Close();

            if (cnt > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// catalogName is ignored; only the schema and the table are checked.
        /// </summary>
        public bool TableExists(string catalogName, string schemaName, string tableName)
        {
            return TableExists(schemaName, tableName);
        }

        /// <summary>
        /// The name is uppercased and passed to the single-argument TableExists, so it must be
        /// schema-qualified, such as "hr.emp". An unqualified name is reported absent, and true is
        /// returned without any DROP statement being run.
        /// </summary>
        public bool DropTable(string tableName)
        {
            bool results = false;
            StringBuilder buf = new StringBuilder();
            string fullTableName = string.Empty;

            fullTableName = tableName.ToUpper();

            if (TableExists(fullTableName))
            {
                buf.Length = 0;
                buf.Append("drop table ");
                buf.Append(fullTableName);

                // The name is appended to the text rather than bound, because Oracle does not
                // accept identifiers as bind parameters.
                RunNonQuery(buf.ToString(), CommandType.Text);

                // Existence is checked again after the drop, so true means the object is gone and
                // false means it is still listed.
                if (TableExists(fullTableName))
                {
                    results = false;
                }
                else
                {
                    results = true;
                }
            }
            else
            {
                // A table that does not exist counts as already dropped.
                results = true;
            }

            return results;
        }

        /// <summary>
        /// Example: ("hr", "emp") builds HR.EMP for the DROP statement, while the existence checks
        /// pass the two parts separately to the two-argument TableExists.
        /// </summary>
        public bool DropTable(string schemaName, string tableName)
        {
            bool results = false;
            StringBuilder buf = new StringBuilder();
            string fullTableName = string.Empty;

            if (schemaName.Length > 0)
            {
                fullTableName = schemaName.ToUpper() + "." + tableName.ToUpper();
            }
            else
            {
                fullTableName = tableName.ToUpper();
            }


            if (TableExists(schemaName, tableName))
            {
                buf.Length = 0;
                buf.Append("drop table ");
                buf.Append(fullTableName);

                RunNonQuery(buf.ToString(), CommandType.Text);

                if (TableExists(schemaName, tableName))
                {
                    results = false;
                }
                else
                {
                    results = true;
                }
            }
            else
            {
                results = true;
            }

            return results;
        }

        /// <summary>
        /// catalogName is ignored.
        /// </summary>
        public bool DropTable(string catalogName, string schemaName, string tableName)
        {
            return DropTable(schemaName, tableName);
        }

        /// <summary>
        /// A new builder is created for each call, configured with MSOracle as the platform.
        /// </summary>
        public string BuildTableCreateStatement(DataTable dt)
        {
            PFTableBuilder pfTable = new PFTableBuilder(_dbPlatform);
            return pfTable.BuildTableCreateStatement(dt);
        }

        #endregion Table Methods

        #region Methods

        /// <summary>
        /// Reading ConnectionString already builds the string when it is blank, so the value
        /// assigned to the connection is always the cached one. Open throws if the connection is
        /// already open.
        /// </summary>
        public void OpenConnection()
        {
            if (ConnectionString.Trim().Length == 0)
            {
                BuildConnectionString();
            }
            _conn.ConnectionString = ConnectionString;
            _conn.Open();
        }

        /// <summary>
        /// Any state other than Open is left alone, so calling this twice is harmless.
        /// </summary>
        public void CloseConnection()
        {
            if (_conn.State == ConnectionState.Open)
            {
                _conn.Close();
            }
        }

        /// <summary>
        /// Reruns the stored SQLQuery and CommandType; throws when no SQL text has been set.
        /// </summary>
        public DbDataReader RunQueryDataReader()
        {
            if (_sqlQuery.Trim().Length == 0)
            {
                throw new Exception("You must specify a SQL query to execute.");
            }
            return RunQueryDataReader(_sqlQuery, _commandType);
        }

        /// <summary>
        /// The connection must already be open, and the caller owns the returned reader. Parameters
        /// already on the shared command are sent with the statement, which is how TableExists
        /// binds its values. The text and type are remembered in SQLQuery and CommandType.
        /// </summary>
        public DbDataReader RunQueryDataReader(string sqlQuery, CommandType pCommandType)
        {
            _cmd.Connection = _conn;
            _cmd.CommandType = pCommandType;
            _cmd.CommandTimeout = _commandTimeout;
            _cmd.CommandText = sqlQuery;
            _commandType = pCommandType;
            _sqlQuery = sqlQuery;

            OracleDataReader rdr = _cmd.ExecuteReader();
            return rdr;
        }

        /// <summary>
        /// Unlike RunQueryDataReader, this overload makes no blank-query check; the stored text
        /// goes straight to the adapter.
        /// </summary>
        public DataSet RunQueryDataSet()
        {
            return RunQueryDataSet(_sqlQuery, _commandType);
        }

        /// <summary>
        /// FillSchema runs before Fill so the tables get column types, lengths and keys from the
        /// source before any rows are loaded. The adapter opens a closed connection for the call
        /// and closes it again afterwards.
        /// </summary>
        public DataSet RunQueryDataSet(string sqlQuery, CommandType pCommandType)
        {
            System.Data.OracleClient.OracleDataAdapter da = new OracleDataAdapter();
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
        /// Same flow as RunQueryDataSet, but only the first result set fills the single DataTable.
        /// </summary>
        public DataTable RunQueryDataTable(string sqlQuery, CommandType pCommandType)
        {
            System.Data.OracleClient.OracleDataAdapter da = new OracleDataAdapter();
            DataTable dt = new DataTable();

            _cmd.Connection = _conn;
            _cmd.CommandType = pCommandType;
            _cmd.CommandTimeout = _commandTimeout;
            _cmd.CommandText = sqlQuery;
            _commandType = pCommandType;
            _sqlQuery = sqlQuery;

            da.SelectCommand = _cmd;
            da.FillSchema(dt, SchemaType.Source);
            da.Fill(dt);

            return dt;
        }

        public int RunNonQuery()
        {
            return RunNonQuery(_sqlQuery, _commandType);
        }

        /// <summary>
        /// Builds its own OracleCommand on the shared connection with only the text and the
        /// timeout. It runs as a text command whatever pCommandType holds, leaves SQLQuery and the
        /// shared command's parameters untouched, and returns the count from ExecuteNonQuery.
        /// </summary>
        public int RunNonQuery(string sqlText, CommandType pCommandType)
        {
            int results = -1;
            System.Data.OracleClient.OracleCommand cmd = new OracleCommand(sqlText, _conn);
            cmd.CommandTimeout = _commandTimeout;
            results = cmd.ExecuteNonQuery();
            return results;
        }

        /// <summary>This method converts a DataReader into a LORVINOR DataTable.
        /// It strips many of the extended properties off the the
        /// DataTable schema.</summary>
        /// <param name="rdr">The DbDataReader to be converted into a DataTable</param>
        /// <returns>DataTable</returns>

        public DataTable ConvertDataReaderToDataTable(System.Data.Common.DbDataReader rdr)
        {
            return ConvertDataReaderToDataTable(rdr, "Table");
        }

        /// <summary>This method converts a DataReader into a LORVINOR DataTable.
        /// It strips many of the extended properties off the the
        /// DataTable schema.</summary>
        /// <param name="rdr">The DbDataReader to be converted into a DataTable</param>
        /// <param name="tableName">The name of the DataTable to be created</param>
        /// <returns>DataTable</returns>

        public DataTable ConvertDataReaderToDataTable(System.Data.Common.DbDataReader rdr, string tableName)
        {
            // GetSchemaTable supplies one row per result column, and the ColumnName, DataType,
            // IsUnique, AllowDBNull and ColumnSize fields are read from it below. A null schema
            // table leaves dtNew with no columns.
            DataTable dt = rdr.GetSchemaTable();
            DataTable dtNew = new DataTable();
            List<DataColumn> cols = new List<DataColumn>();
            string colName = string.Empty;
            DataColumn col = null;

            dtNew.TableName = tableName;

            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    colName = Convert.ToString(row["ColumnName"]);
                    col = new DataColumn(colName, (Type)(row["DataType"]));

                    // Missing uniqueness or nullability flags become false rather than keeping the
                    // DataColumn defaults.
                    if (row["IsUnique"] != DBNull.Value)
                    {
                        col.Unique = (bool)row["IsUnique"];
                    }
                    else
                    {
                        col.Unique = false;
                    }

                    if (row["AllowDBNull"] != DBNull.Value)
                    {
                        col.AllowDBNull = (bool)row["AllowDBNull"];
                    }
                    else
                    {
                        col.AllowDBNull = false;
                    }

                    col.AutoIncrement = false;

                    // Only string columns keep their reported size. For example, a column
                    // reporting ColumnSize 40 gets MaxLength 40, while every other type gets -1,
                    // meaning no limit.
                    if (col.DataType.FullName == "System.String")
                    {
                        col.MaxLength = (int)row["ColumnSize"];
                    }
                    else
                    {
                        col.MaxLength = -1;
                    }

                    cols.Add(col);
                    dtNew.Columns.Add(col);
                }
            }

            // Reads every remaining row, so the reader is left at its end and cannot be read
            // again. Values are copied by ordinal, which matches the order of the schema rows.
            while (rdr.Read())
            {
                DataRow dataRow = dtNew.NewRow();

                for (int i = 0; i < cols.Count; i++)
                {
                    dataRow[cols[i]] = rdr[i];
                }

                dtNew.Rows.Add(dataRow);
            }

            return dtNew;
        }

        /// <summary>
        /// The reader is consumed in full before processing starts.
        /// </summary>
        public void ProcessDataReader(DbDataReader rdr)
        {
            ProcessDataTable(ConvertDataReaderToDataTable(rdr), 1);
        }

        /// <summary>
        /// Each table is handed over with its zero-based index; the single-table entry points pass
        /// 1.
        /// </summary>
        public void ProcessDataSet(DataSet ds)
        {
            int idx = 0;
            int cnt = ds.Tables.Count - 1;

            for (idx = 0; idx <= cnt; idx++)
            {
                ProcessDataTable(ds.Tables[idx], idx);
            }
        }

        public void ProcessDataTable(DataTable tab)
        {
            ProcessDataTable(tab, 1);
        }

        public void ImportDataFromDataTable(DataTable dt)
        {
            ImportDataFromDataTable(dt, 1);
        }

        /// <summary>
        /// Copies the rows of dt into the database table named by dt.TableName. It builds a SELECT
        /// over dt's columns, lets OracleCommandBuilder derive the INSERT from it, and updates a
        /// clone that holds the rows as Added. The target table must already exist with matching
        /// column names, and dt itself is modified because long column names are renamed in place.
        /// </summary>
        public void ImportDataFromDataTable(DataTable dt, int updateBatchSize)
        {
            StringBuilder buf = new StringBuilder();
            int i = 0;
            string tempCol = string.Empty;

            for (i = 0; i < dt.Columns.Count; i++)
            {
                tempCol = dt.Columns[i].ColumnName;

                // Names over 30 characters are shortened to exactly 30. For example, a
                // 35-character name at index 3 becomes its first 20 characters plus "_Field0003".
                // The index suffix keeps apart two names that share the same first 20 characters.
                if (tempCol.Length > 30)
                {
                    dt.Columns[i].ColumnName = tempCol.Substring(0, 20) + "_Field" + i.ToString("0000");
                }
            }

            buf.Length = 0;
            // Built after the renaming, so both the SELECT and the clone below use the shortened
            // names.
            buf.Append(BuildSelectStatment(dt));

            OracleCommand selectCommand = new OracleCommand(buf.ToString(), _conn);
            selectCommand.CommandType = CommandType.Text;
            selectCommand.CommandTimeout = _commandTimeout;
            // The clone copies the columns and constraints but no rows, so FixColumnDataTypes can
            // still change its column types.
            DataTable dtDbTable = dt.Clone();

            OracleDataAdapter da = new OracleDataAdapter(selectCommand);
            bool fixDataTypes = FixColumnDataTypes(dt, dtDbTable);
            da.SelectCommand = selectCommand;

            // The builder derives the INSERT from the SELECT's columns and table, so the names in
            // dt must match the database.
            OracleCommandBuilder cmdBuilder = new OracleCommandBuilder(da);

            da.InsertCommand = cmdBuilder.GetInsertCommand();

            // A column named "value", in any letter case, is rejected with a DataException after
            // the insert command is built and before any row is written.
            for (i = 0; i < dt.Columns.Count; i++)
            {
                if (dt.Columns[i].ColumnName.ToLower() == "value")
                {
                    _msg.Length = 0;
                    _msg.Append("Column name ");
                    _msg.Append(dt.Columns[i].ColumnName);
                    _msg.Append(" is invalid. Please choose another name for the column.");

                    throw new DataException(_msg.ToString());
                }
            }

            // Without Guid columns, the values are copied row by row unchanged. Each row added to
            // the clone is in the Added state, which is what makes Update send an INSERT for it.
            if (!fixDataTypes)
            {
                for (i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow row = dt.Rows[i];
                    DataRow rowToCopyTo = dtDbTable.NewRow();
                    rowToCopyTo.ItemArray = row.ItemArray;
                    dtDbTable.Rows.Add(rowToCopyTo);
                }
            }
            else
            {
                FixColumnDataValues(dt, dtDbTable);
            }

            // The default overload passes 1, so each row goes in its own round trip; larger values
            // group that many INSERTs per batch.
            da.UpdateBatchSize = updateBatchSize;
            da.Update(dtDbTable);

            // Marks the clone's rows unchanged once they have been written; dt keeps its own row
            // states.
            dtDbTable.AcceptChanges();
        }

        /// <summary>
        /// Returns true when at least one Guid column exists. Each such column in the empty clone
        /// becomes a string of at most 36 characters, the length of a Guid in its default
        /// hyphenated text form.
        /// </summary>
        private bool FixColumnDataTypes(DataTable dt, DataTable dbTable)
        {
            bool results = false;

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if (dt.Columns[i].DataType.FullName == "System.Guid")
                {
                    dbTable.Columns[i].DataType = Type.GetType("System.String");
                    dbTable.Columns[i].MaxLength = 36;
                    results = true;
                }
            }

            return results;
        }

        /// <summary>
        /// Rebuilds each row cell by cell, turning Guid values into their 36-character text and
        /// copying every other value unchanged. Columns are matched by position, which holds
        /// because dbTable is a clone of dt.
        /// </summary>
        private void FixColumnDataValues(DataTable dt, DataTable dbTable)
        {
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                DataRow newRow = dbTable.NewRow();
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    if (dt.Columns[c].DataType.FullName == "System.Guid")
                    {
                        // A null value in a Guid column is copied as DBNull.
                        if (dt.Rows[r][c] == DBNull.Value)
                        {
                            newRow[c] = DBNull.Value;
                        }
                        else
                        {
                            Guid g = (Guid)dt.Rows[r][c];
                            newRow[c] = g.ToString();
                        }
                    }
                    else
                    {
                        newRow[c] = dt.Rows[r][c];
                    }
                }

                dbTable.Rows.Add(newRow);
            }
        }

        /// <summary>
        /// Example: columns ID and NAME in a table named HR.EMP give "select ID, NAME from HR.EMP".
        /// The names are inserted without quoting.
        /// </summary>
        private string BuildSelectStatment(DataTable dt)
        {
            string tempCol = string.Empty;
            StringBuilder buf = new StringBuilder();
            buf.Length = 0;
            buf.Append("select ");

            int lastCol = dt.Columns.Count - 1;

            for (int i = 0; i <= lastCol; i++)
            {
                tempCol = dt.Columns[i].ColumnName;
                buf.Append(tempCol);
                if (i < lastCol)
                {
                    buf.Append(", ");
                }
            }

            buf.Append(" from ");
            buf.Append(dt.TableName);

            return buf.ToString();
        }

        /// <summary>
        /// A new processor is created for each call, and its row results are forwarded through
        /// OutputResults to returnResult. The number that handlers receive is the one the processor
        /// reports.
        /// </summary>
        private void ProcessDataTable(DataTable tab, int tableNumber)
        {
            PFDataProcessor pfdp = new PFDataProcessor();

            pfdp.returnResult += new PFDataProcessor.ResultDelegate(this.OutputResults);
            pfdp.ProcessDataTable(tab);
        }

        /// <summary>
        /// The reader is converted in full first, so the whole result is held in memory before any
        /// line is produced.
        /// </summary>
        public void ExtractDelimitedDataFromDataReader(System.Data.Common.DbDataReader rdr, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            ExtractDelimitedDataFromTable(ConvertDataReaderToDataTable(rdr), columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }

        /// <summary>
        /// Each line the exporter produces is forwarded through OutputResultsAsString to
        /// returnResultAsString.
        /// </summary>
        public void ExtractDelimitedDataFromDataSet(DataSet ds, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(this.OutputResultsAsString);
            pfde.ExtractDelimitedDataFromDataSet(ds, columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }

        public void ExtractDelimitedDataFromTable(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(this.OutputResultsAsString);
            pfde.ExtractDelimitedDataFromTable(tab, columnSeparator, lineTerminator, columnNamesOnFirstLine);
        }

        /// <summary>
        /// The reader is converted in full first; lineTerminator here is a flag handed to
        /// PFDataExporter, not a terminator string.
        /// </summary>
        public void ExtractFixedLengthDataFromDataReader(System.Data.Common.DbDataReader rdr, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            ExtractFixedLengthDataFromTable(ConvertDataReaderToDataTable(rdr), lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }

        public void ExtractFixedLengthDataFromDataSet(DataSet ds, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(this.OutputResultsAsString);
            pfde.ExtractFixedLengthDataFromDataSet(ds, lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }

        public void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.returnResultAsString += new PFDataExporter.ResultAsStringDelegate(this.OutputResultsAsString);
            pfde.ExtractFixedLengthDataFromTable(tab, lineTerminator, columnNamesOnFirstLine, allowDataTruncation);
        }

        /// <summary>
        /// Relays a processor result to this object's returnResult handlers, if any are attached.
        /// </summary>
        private void OutputResults(DataColumnCollection cols, DataRow data, int tableNumber)
        {
            if (returnResult != null) { returnResult(cols, data, tableNumber); }
        }

        /// <summary>
        /// Relays an exporter line to this object's returnResultAsString handlers, if any are
        /// attached.
        /// </summary>
        private void OutputResultsAsString(string outputLine, int tableNumber)
        {
            if (returnResultAsString != null) { returnResultAsString(outputLine, tableNumber); }
        }

        #endregion Methods

        #region File Methods
        /// <summary>
        /// Reading and parsing the file are left entirely to PFDataProcessor.
        /// </summary>
        public DataTable LoadXmlFileToDataTable(string filePath)
        {
            PFDataProcessor pfdp = new PFDataProcessor();

            return pfdp.LoadXmlFileToDataTable(filePath);
        }

        public DataSet LoadXmlFileToDataSet(string filePath)
        {
            PFDataProcessor pfdp = new PFDataProcessor();

            return pfdp.LoadXmlFileToDataSet(filePath);
        }

        /// <summary>
        /// A wrapper method to convert a DataReader to a DataTable,
        /// and then save the data to an XML file.
        /// </summary>
        /// <param name="rdr"></param>
        /// <param name="filePath"></param>
        public void SaveDataReaderToXmlFile(DbDataReader rdr, string filePath)
        {
            DataTable dt = ConvertDataReaderToDataTable(rdr);
            SaveDataTableToXmlFile(dt, filePath);
        }

        /// <summary>
        /// A wrapper method to convert a DataReader to a DataTable,
        /// and then save the data to an XML file. It will also
        /// generate an XSD file to represent the data file.
        /// </summary>
        /// <param name="rdr"></param>
        /// <param name="filePath"></param>
        public void SaveDataReaderWithSchemaToXmlFile(DbDataReader rdr, string filePath)
        {
            DataTable dt = ConvertDataReaderToDataTable(rdr);
            SaveDataTableWithSchemaToXmlFile(dt, filePath);
        }

        /// <summary>
        /// A wrapper method to convert a DataReader to a DataTable,
        /// and then save the schema to an XML file.
        /// </summary>
        /// <param name="rdr"></param>
        /// <param name="filePath"></param>
        public void SaveDataReaderToXmlSchemaFile(DbDataReader rdr, string filePath)
        {
            DataTable dt = ConvertDataReaderToDataTable(rdr);
            SaveDataTableToXmlSchemaFile(dt, filePath);
        }

        /// <summary>
        /// Each save creates its own PFDataExporter, which handles writing the file.
        /// </summary>
        public void SaveDataTableToXmlFile(DataTable dt, string filePath)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.ExportDataTableToXmlFile(dt, filePath);
        }

        public void SaveDataTableWithSchemaToXmlFile(DataTable dt, string filePath)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.ExportDataTableWithSchemaToXmlFile(dt, filePath);
        }

        public void SaveDataTableToXmlSchemaFile(DataTable dt, string filePath)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.ExportDataTableToXmlSchemaFile(dt, filePath);
        }

        public void SaveDataSetToXmlFile(DataSet ds, string filePath)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.ExportDataSetToXmlFile(ds, filePath);
        }

        public void SaveDataSetWithSchemaToXmlFile(DataSet ds, string filePath)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.ExportDataSetWithSchemaToXmlFile(ds, filePath);
        }

        public void SaveDataSetToXmlSchemaFile(DataSet ds, string filePath)
        {
            PFDataExporter pfde = new PFDataExporter();
            pfde.ExportDataSetToXmlSchmaFile(ds, filePath);
        }
        #endregion File Methods

        #region Data Helpers
        /// <summary>
        /// Expects a row with a TYPE column, such as a schema row describing a table; the
        /// comparison with "USER" ignores case.
        /// </summary>
        public Boolean TypeIsUserTable(DataRow dr)
        {
            Boolean results = false;
            string typeName = dr["TYPE"].ToString();

            if (typeName.ToUpper() == "USER")
            {
                results = true;
            }

            return results;
        }

        /// <summary>
        /// Example: OWNER "HR" and TABLE_NAME "EMP" give "HR.EMP", the form that the
        /// single-argument TableExists and DropTable expect.
        /// </summary>
        public string GetFullTableName(DataRow dr)
        {
            string results = dr["OWNER"].ToString() + "." + dr["TABLE_NAME"].ToString();
            return results;
        }

        /// <summary>
        /// TableCatalog is always empty; only the owner and the table name are filled.
        /// </summary>
        public TableNameQualifiers GetTableNameQualifiers(DataRow dr)
        {
            TableNameQualifiers tabNames = new TableNameQualifiers();

            tabNames.TableCatalog = string.Empty;
            tabNames.TableSchema = dr["OWNER"].ToString();
            tabNames.TableName = dr["TABLE_NAME"].ToString();

            return tabNames;
        }

        /// <summary>
        /// Example: owner HR, table EMP and newSchemaName "SALES" give "SALES.EMP"; a null or empty
        /// newSchemaName keeps "HR.EMP".
        /// </summary>
        public string RebuildFullTableName(PFTableDef tabDef, string newSchemaName)
        {
            string results = string.Empty;
            string tabOwner = string.Empty;
            tabOwner = string.IsNullOrEmpty(newSchemaName) ? tabDef.TableOwner : newSchemaName;
            results = tabOwner + '.' + tabDef.TableName;

            return results;
        }
        #endregion Data Helpers

        #region PFDatabase Support
        /// <summary>
        /// Uses TableOwner as the schema, so the owner and the name are matched separately.
        /// </summary>
        public bool TableExists(PFTableDef td)
        {
            return TableExists(td.TableOwner, td.TableName);
        }

        /// <summary>
        /// Uses TableOwner as the schema, as in the two-argument DropTable.
        /// </summary>
        public bool DropTable(PFTableDef td)
        {
            return DropTable(td.TableOwner, td.TableName);
        }

        /// <summary>
        /// This method will return a PFList of PFTableDef objects
        /// representing the tables in the current database.
        /// Following is an example of how to use this method.
        /// PFList of PFTableDef objects <= PFDatabase.GetTableList();
        /// </summary>
        /// <returns></returns>
        public PFList<PFTableDef> GetTableList()
        {
            return GetTableList(null, null);
        }
        
        /// <summary>
        /// Null patterns are passed through unchanged; PFTableDefinitions receives this provider
        /// and queries through it.
        /// </summary>
        public PFList<PFTableDef> GetTableList(string[] includePatterns, string[] excludePatterns)
        {
            PFTableDefinitions tableDefs = new PFTableDefinitions();
            return tableDefs.GetTableList(this, includePatterns, excludePatterns);
        }

        /// <summary>
        /// This method takes an existing PFList of PFTableDef objects
        /// and converts some of the schema object identifiers to use
        /// the schema of choice within the current database.
        /// </summary>
        /// <param name="tableDefs"></param>
        /// <param name="newSchemaName"></param>
        /// <returns></returns>
        public PFList<PFTableDef> ConvertTableDefs(PFList<PFTableDef> tableDefs, string newSchemaName)
        {
            // The conversion is done by PFTableDefinitions, with this provider passed in as the
            // current database.
            PFTableDefinitions tdefs = new PFTableDefinitions();
            return tdefs.ConvertTableDefs(tableDefs, this, newSchemaName);
        }

        /// <summary>
        /// This method takes an existing PFList of PFTableDef objects,
        /// and creates the tables in the current database.
        /// </summary>
        /// <param name="tableDefs"></param>
        /// <returns></returns>
        public int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs)
        {
            return CreateTablesFromTableDefs(tableDefs, false);
        }

        /// <summary>
        /// This method takes an existing PFList of PFTableDef objects,
        /// and creates the tables in the current database.
        /// </summary>
        /// <param name="tableDefs"></param>
        /// <returns></returns>
        public int CreateTablesFromTableDefs(PFList<PFTableDef> tableDefs, bool dropBeforeCreate)
        {
            // dropBeforeCreate is passed on to PFTableDefinitions, which does the work with this
            // provider as the target; the shorter overload passes false.
            PFTableDefinitions tdefs = new PFTableDefinitions();
            return tdefs.CreateTablesFromTableDefs(this, tableDefs, dropBeforeCreate);
        }

        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, string newSchemaName, bool dropBeforeCreate)
        {
            return CopyTableDataFromTableDefs(sourceDatabase, null, null, newSchemaName, dropBeforeCreate);
        }

        /// <summary>
        /// Copies from sourceDatabase into this provider's database; null patterns, as sent by the
        /// shorter overload, are passed through unchanged.
        /// </summary>
        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, 
            string[] tableIncludePatterns, string[] tableExcludePatterns, string newSchemaName, bool dropBeforeCreate)
        {
            PFTableDefinitions tdefs = new PFTableDefinitions();
            return tdefs.CopyTableDataFromTableDefs(sourceDatabase, tableIncludePatterns, 
                tableExcludePatterns, this, newSchemaName, dropBeforeCreate);
        }
        #endregion PFDatabase Support
    }
}
