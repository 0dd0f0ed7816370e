using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;

namespace PFDataAccessObjects
{
    /// <summary>
    /// Builds the CREATE TABLE statement for a DataTable on a database platform: one column per
    /// DataColumn, its SQL type from the column's .NET type, NOT NULL where nulls are not allowed.
    /// </summary>
    public class PFTableBuilder
    {
        private DatabasePlatform _dbPlatform;

        // One SQL type per platform family: Oracle, Access, SQL Server (also CE, Sybase, SQL Anywhere),
        // DB2, any other OLE DB provider. {0} is the length of a text column.
        private static readonly Dictionary<string, string[]> _sqlTypes = new Dictionary<string, string[]>
        {
            { "System.String", new[] { "VARCHAR2({0})", "TEXT({0})", "NVARCHAR({0})", "VARCHAR({0})", "VARCHAR({0})" } },
            { "LongText", new[] { "CLOB", "MEMO", "NTEXT", "CLOB", "TEXT" } },
            { "System.Char", new[] { "CHAR(1)", "TEXT(1)", "NCHAR(1)", "CHAR(1)", "CHAR(1)" } },
            { "System.Int32", new[] { "NUMBER(10)", "INTEGER", "INT", "INTEGER", "INTEGER" } },
            { "System.Int64", new[] { "NUMBER(19)", "DECIMAL(19,0)", "BIGINT", "BIGINT", "BIGINT" } },
            { "System.Int16", new[] { "NUMBER(5)", "SMALLINT", "SMALLINT", "SMALLINT", "SMALLINT" } },
            { "System.Byte", new[] { "NUMBER(3)", "BYTE", "TINYINT", "SMALLINT", "SMALLINT" } },
            { "System.Boolean", new[] { "NUMBER(1)", "BIT", "BIT", "SMALLINT", "SMALLINT" } },
            { "System.Decimal", new[] { "NUMBER", "DECIMAL(28,10)", "DECIMAL(28,10)", "DECIMAL(31,10)", "DECIMAL(28,10)" } },
            { "System.Double", new[] { "FLOAT", "DOUBLE", "FLOAT", "DOUBLE", "DOUBLE PRECISION" } },
            { "System.Single", new[] { "FLOAT(63)", "REAL", "REAL", "REAL", "REAL" } },
            { "System.DateTime", new[] { "DATE", "DATETIME", "DATETIME", "TIMESTAMP", "TIMESTAMP" } },
            { "System.Guid", new[] { "VARCHAR2(36)", "GUID", "UNIQUEIDENTIFIER", "CHAR(36)", "CHAR(36)" } },
            { "System.Byte[]", new[] { "BLOB", "LONGBINARY", "IMAGE", "BLOB", "BLOB" } },
        };

        // The longest text each family keeps in a plain text column; longer or unlimited text is LongText.
        private static readonly int[] _maxTextLength = { 4000, 255, 4000, 32672, 255 };

        public PFTableBuilder(DatabasePlatform dbPlatform)
        {
            _dbPlatform = dbPlatform;
        }

        public string BuildTableCreateStatement(DataTable dt)
        {
            return BuildTableCreateStatement(dt, null);
        }

        /// <summary>
        /// For the generic OLEDB platform the connection string is used to ask the provider for the
        /// names of its data types; a .NET type it does not list gets the generic SQL type.
        /// </summary>
        public string BuildTableCreateStatement(DataTable dt, string connectionString)
        {
            Dictionary<string, DataRow> providerTypes = new Dictionary<string, DataRow>();
            if (_dbPlatform == DatabasePlatform.OLEDB && !string.IsNullOrEmpty(connectionString))
            {
                using (OleDbConnection conn = new OleDbConnection(connectionString))
                {
                    conn.Open();
                    foreach (DataRow row in conn.GetSchema("DataTypes").Rows)
                    {
                        if (!providerTypes.ContainsKey(row["DataType"].ToString()))
                        {
                            providerTypes.Add(row["DataType"].ToString(), row);
                        }
                    }
                }
            }

            StringBuilder sql = new StringBuilder();
            sql.Append("CREATE TABLE ");
            sql.Append(dt.TableName);
            sql.Append(" (");
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn col = dt.Columns[i];
                sql.Append(i > 0 ? ", " : string.Empty);
                sql.Append(col.ColumnName);
                sql.Append(" ");
                DataRow providerType;
                if (providerTypes.TryGetValue(col.DataType.FullName, out providerType))
                {
                    sql.Append(providerType["TypeName"]);
                    if (col.MaxLength > 0 && providerType["CreateParameters"].ToString().ToLower().Contains("length"))
                    {
                        sql.Append("(" + col.MaxLength + ")");
                    }
                }
                else
                {
                    sql.Append(GetSqlType(col));
                }
                if (!col.AllowDBNull)
                {
                    sql.Append(" NOT NULL");
                }
            }
            sql.Append(")");

            return sql.ToString();
        }

        private string GetSqlType(DataColumn col)
        {
            int family = 4;
            switch (_dbPlatform)
            {
                case DatabasePlatform.MSOracle:
                case DatabasePlatform.OracleNative:
                    family = 0;
                    break;
                case DatabasePlatform.MSAccess:
                    family = 1;
                    break;
                case DatabasePlatform.MSSQLServer:
                case DatabasePlatform.SQLServerCE35:
                case DatabasePlatform.Sybase:
                case DatabasePlatform.SQLAnywhere:
                    family = 2;
                    break;
                case DatabasePlatform.DB2:
                    family = 3;
                    break;
            }
            string typeName = _sqlTypes.ContainsKey(col.DataType.FullName) ? col.DataType.FullName : "System.String";
            if (typeName == "System.String" && (col.MaxLength <= 0 || col.MaxLength > _maxTextLength[family]))
            {
                typeName = "LongText";
            }
            return string.Format(_sqlTypes[typeName][family], col.MaxLength);
        }
    }
}
