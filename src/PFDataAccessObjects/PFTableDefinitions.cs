using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using PFCollectionsObjects;

namespace PFDataAccessObjects
{
    /// <summary>
    /// Reads the table definitions of a database, recasts them for another schema, creates the
    /// tables from them and copies the tables' data from one database to another.
    /// </summary>
    public class PFTableDefinitions
    {
        /// <summary>
        /// The user tables of the provider's database whose full name matches one of the include
        /// patterns (all when none) and none of the exclude patterns. Patterns use * and ?, any case.
        /// </summary>
        public PFList<PFTableDef> GetTableList(IDatabaseProvider db, string[] includePatterns, string[] excludePatterns)
        {
            PFList<PFTableDef> tableDefs = new PFList<PFTableDef>();

            if (!db.IsConnected)
            {
                db.OpenConnection();
            }

            foreach (DataRow row in db.Connection.GetSchema("Tables").Rows)
            {
                string fullName = db.GetFullTableName(row);
                if (!db.TypeIsUserTable(row) || !Matches(fullName, includePatterns, true) || Matches(fullName, excludePatterns, false))
                {
                    continue;
                }
                TableNameQualifiers names = db.GetTableNameQualifiers(row);
                PFTableDef td = new PFTableDef();
                td.TableOwner = names.TableSchema;
                td.TableName = names.TableName;
                td.TableFullName = fullName;
                DbCommand cmd = db.Connection.CreateCommand();
                cmd.CommandText = "select * from " + fullName;
                using (DbDataReader rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    td.TableObject = db.ConvertDataReaderToDataTable(rdr, fullName);
                }
                tableDefs.Add(td);
            }

            return tableDefs;
        }

        private static bool Matches(string name, string[] patterns, bool noPatternsResult)
        {
            if (patterns == null || patterns.Length == 0)
            {
                return noPatternsResult;
            }
            foreach (string pattern in patterns)
            {
                if (Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies of the definitions with their owner and full name set for newSchemaName in the
        /// provider's database (a null or empty newSchemaName keeps each table's owner).
        /// </summary>
        public PFList<PFTableDef> ConvertTableDefs(PFList<PFTableDef> tableDefs, IDatabaseProvider db, string newSchemaName)
        {
            PFList<PFTableDef> newDefs = new PFList<PFTableDef>();

            foreach (PFTableDef td in tableDefs)
            {
                PFTableDef newTd = new PFTableDef();
                newTd.TableOwner = string.IsNullOrEmpty(newSchemaName) ? td.TableOwner : newSchemaName;
                newTd.TableName = td.TableName;
                newTd.TableFullName = db.RebuildFullTableName(td, newSchemaName);
                newTd.TableObject = td.TableObject.Clone();
                newTd.TableObject.TableName = newTd.TableFullName;
                newDefs.Add(newTd);
            }

            return newDefs;
        }

        /// <summary>
        /// Creates each table that does not exist yet (after dropping it when dropBeforeCreate) and
        /// returns how many were created.
        /// </summary>
        public int CreateTablesFromTableDefs(IDatabaseProvider db, PFList<PFTableDef> tableDefs, bool dropBeforeCreate)
        {
            int numCreated = 0;

            foreach (PFTableDef td in tableDefs)
            {
                if (dropBeforeCreate)
                {
                    db.DropTable(td);
                }
                if (!db.TableExists(td))
                {
                    td.TableObject.TableName = td.TableFullName;
                    db.CreateTable(td.TableObject);
                    numCreated++;
                }
            }

            return numCreated;
        }

        /// <summary>
        /// Copies the matching tables of sourceDatabase, structure and rows, into destinationDb
        /// under newSchemaName. A table that fails is recorded with its error and the copy goes on.
        /// </summary>
        public PFList<TableCopyDetails> CopyTableDataFromTableDefs(PFDatabase sourceDatabase, string[] tableIncludePatterns, string[] tableExcludePatterns,
            IDatabaseProvider destinationDb, string newSchemaName, bool dropBeforeCreate)
        {
            PFList<TableCopyDetails> results = new PFList<TableCopyDetails>();
            PFList<PFTableDef> sourceDefs = sourceDatabase.GetTableList(tableIncludePatterns, tableExcludePatterns);
            PFList<PFTableDef> destDefs = ConvertTableDefs(sourceDefs, destinationDb, newSchemaName);
            CreateTablesFromTableDefs(destinationDb, destDefs, dropBeforeCreate);

            for (int i = 0; i < sourceDefs.Count; i++)
            {
                TableCopyDetails details = new TableCopyDetails();
                details.SourceTableName = sourceDefs[i].TableFullName;
                details.DestinationTableName = destDefs[i].TableFullName;
                try
                {
                    DataTable dt = sourceDatabase.RunQueryDataTable("select * from " + details.SourceTableName, CommandType.Text);
                    dt.TableName = details.DestinationTableName;
                    destinationDb.ImportDataFromDataTable(dt);
                    details.NumRowsCopied = dt.Rows.Count;
                    details.CopyResult = "OK";
                }
                catch (Exception ex)
                {
                    details.CopyResult = PFTextObjects.PFTextProcessor.FormatErrorMessage(ex);
                }
                results.Add(details);
            }

            return results;
        }
    }
}
