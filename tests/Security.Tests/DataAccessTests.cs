/*
 * Checks the Oracle and OLE DB data access classes against an in-memory table instead of a live
 * database. A helper builds a two-row orders table with a non-null text column limited to eight
 * characters, a nullable integer and a date. Each test sends that table down a different path:
 * parsing and building connection strings, generating CREATE TABLE text for each platform, and
 * copying a data reader into a new table. Others stream rows as delimited or fixed-length lines
 * through the returnResultAsString event, or save the table to an XML file with its schema and
 * load it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using PFDataAccessObjects;
using Xunit;

namespace Security.Tests
{
    public class DataAccessTests
    {
        private static DataTable Orders()
        {
            DataTable dt = new DataTable("ORDERS");
            // MaxLength 8 shows up as the size in each generated string column type and as the
            // width of the NAME field in fixed-length output.
            dt.Columns.Add("NAME", typeof(string)).MaxLength = 8;
            // This is the source of NOT NULL in every CREATE statement.
            dt.Columns["NAME"].AllowDBNull = false;
            dt.Columns.Add("QTY", typeof(int));
            dt.Columns.Add("ORDERED", typeof(DateTime));
            dt.Rows.Add("bolts", 12, new DateTime(2024, 1, 31));
            // The second row leaves QTY null, which tests empty output fields and the copying of
            // DBNull.
            dt.Rows.Add("nuts", DBNull.Value, new DateTime(2024, 2, 1, 13, 45, 0));
            return dt;
        }

        [Fact]
        public void OracleConnectionString_IsParsedIntoItsPartsAndBuiltBack()
        {
            PFMsOracle db = new PFMsOracle();
            db.ConnectionString = "Data Source=ORCL;User ID=scott;Password=tiger";
            // Each part of the connection string lands in its own property.
            Assert.Equal(new[] { "ORCL", "scott", "tiger" }, new[] { db.DataSource, db.Username, db.Password });

            // A connection string built from parts and parsed back must give the same data source
            // and user.
            PFMsOracle built = new PFMsOracle("ORCL") { UseIntegratedSecurity = false, Username = "scott", Password = "tiger" };
            PFMsOracle back = new PFMsOracle { ConnectionString = built.ConnectionString };
            Assert.Equal(new[] { "ORCL", "scott" }, new[] { back.DataSource, back.Username });

            // A connection string built from only a data source carries the user id "/", as the
            // Oracle client's own builder reads it.
            OracleConnectionStringBuilder os = new OracleConnectionStringBuilder(new PFMsOracle("XE").ConnectionString);
            Assert.Equal(new[] { "XE", "/" }, new[] { os.DataSource, os.UserID });
        }

        [Fact]
        public void BuildTableCreateStatement_UsesThePlatformsColumnTypes()
        {
            // For Oracle, a string of length 8, an int and a DateTime become VARCHAR2(8),
            // NUMBER(10) and DATE.
            Assert.Equal("CREATE TABLE ORDERS (NAME VARCHAR2(8) NOT NULL, QTY NUMBER(10), ORDERED DATE)",
                new PFMsOracle().BuildTableCreateStatement(Orders()));
            // The OLE DB class picks its column types from the provider named in the connection
            // string, so the same table gives two different statements.
            PFOleDb access = new PFOleDb { ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=/tmp/shop.accdb" };
            Assert.Equal("CREATE TABLE ORDERS (NAME TEXT(8) NOT NULL, QTY INTEGER, ORDERED DATETIME)", access.BuildTableCreateStatement(Orders()));
            PFOleDb sqlServer = new PFOleDb { ConnectionString = "Provider=SQLOLEDB;Data Source=db;Initial Catalog=shop" };
            Assert.Equal("CREATE TABLE ORDERS (NAME NVARCHAR(8) NOT NULL, QTY INT, ORDERED DATETIME)", sqlServer.BuildTableCreateStatement(Orders()));
        }

        [Fact]
        public void ConvertDataReaderToDataTable_CopiesColumnsAndRows()
        {
            // Both classes are used through the shared IDatabaseProvider interface.
            foreach (IDatabaseProvider db in new IDatabaseProvider[] { new PFMsOracle(), new PFOleDb() })
            {
                // The new table takes the name passed in, not the name of the source table.
                DataTable dt = db.ConvertDataReaderToDataTable(Orders().CreateDataReader(), "COPY");
                Assert.Equal("COPY", dt.TableName);
                Assert.Equal(new[] { typeof(string), typeof(int), typeof(DateTime) }, new[] { dt.Columns[0].DataType, dt.Columns[1].DataType, dt.Columns[2].DataType });
                // MaxLength is carried over from the reader's schema.
                Assert.Equal(8, dt.Columns[0].MaxLength);
                Assert.Equal(2, dt.Rows.Count);
                Assert.Equal("nuts", dt.Rows[1]["NAME"]);
                Assert.Equal(DBNull.Value, dt.Rows[1]["QTY"]);
            }
        }

        [Fact]
        public void ExtractData_GivesDelimitedAndFixedLengthLines()
        {
            List<string> lines = new List<string>();
            PFMsOracle oracle = new PFMsOracle();
            // Each extracted line is raised through this event, and the handler collects the lines
            // in order, including any line ending the call appends.
            oracle.returnResultAsString += (line, tab) => lines.Add(line);
            PFOleDb oleDb = new PFOleDb();
            oleDb.returnResultAsString += (line, tab) => lines.Add(line);
            DataTable dt = Orders();
            // Dropping the date column keeps date formatting out of the expected lines.
            dt.Columns.Remove("ORDERED");

            // As the expected lines show, the null quantity becomes an empty field and the last
            // flag puts the column names first.
            oracle.ExtractDelimitedDataFromTable(dt, ",", "\r\n", true);
            Assert.Equal(new[] { "NAME,QTY\r\n", "bolts,12\r\n", "nuts,\r\n" }, lines);
            lines.Clear();
            oleDb.ExtractDelimitedDataFromTable(dt, "|", "", false);
            Assert.Equal(new[] { "bolts|12", "nuts|" }, lines);

            lines.Clear();
            // Fields are padded to fixed widths: NAME to 8 from MaxLength, QTY to 3. For example,
            // "bolts" plus three spaces is followed by "12 ", and the null quantity becomes three
            // spaces.
            oleDb.ExtractFixedLengthDataFromTable(dt, false, true, false);
            Assert.Equal(new[] { "NAME    QTY", "bolts   12 ", "nuts       " }, lines);
            lines.Clear();
            oracle.ExtractFixedLengthDataFromTable(dt, true, false, true);
            // The two flag sets give opposite results: the first call above adds a header row with
            // no line ending, while this call adds line endings and no header.
            Assert.Equal(new[] { "bolts   12" + Environment.NewLine, "nuts      " + Environment.NewLine }, lines);
        }

        [Fact]
        public void DataTableSavedToXmlWithSchema_LoadsBackEqual()
        {
            // GetTempFileName creates the file, and the finally block deletes it.
            string file = Path.GetTempFileName();
            try
            {
                DataTable dt = Orders();
                // The table is saved by one class and loaded by the other, so the saved XML works
                // with both.
                new PFOleDb().SaveDataTableWithSchemaToXmlFile(dt, file);
                DataTable back = new PFMsOracle().LoadXmlFileToDataTable(file);
                Assert.Equal("ORDERS", back.TableName);
                Assert.Equal(typeof(DateTime), back.Columns["ORDERED"].DataType);
                Assert.Equal(8, back.Columns["NAME"].MaxLength);
                Assert.Equal(dt.Rows.Count, back.Rows.Count);
                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    // Comparing whole item arrays covers the null quantity and both dates.
                    Assert.Equal(dt.Rows[r].ItemArray, back.Rows[r].ItemArray);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
