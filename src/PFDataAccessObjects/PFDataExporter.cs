/*
 * Turns DataTables and DataSets into text lines or XML files. The text methods build each line in
 * a StringBuilder and pass it through OutputLine to the returnResultAsString event, along with the
 * table's index within the set (0 for a lone table). Delimited output joins the values as they
 * are. Fixed-length output first works out one width per column from the whole table, then pads or
 * cuts every value to that width. The XML methods hand straight to the DataTable and DataSet
 * writers.
 */
using System;
using System.Data;
using System.Text;

namespace PFDataAccessObjects
{
    /// <summary>
    /// Writes the data of a table or set as delimited or fixed-length text, handed on line by line
    /// through returnResultAsString, and to XML and XML schema files.
    /// </summary>
    public class PFDataExporter
    {
        /// <summary>
        /// tabNumber is the table's index in its DataSet, so a handler can route each table's lines
        /// to a separate target.
        /// </summary>
        public delegate void ResultAsStringDelegate(string outputLine, int tabNumber);
        public event ResultAsStringDelegate returnResultAsString;

        #region Text Methods

        public void ExtractDelimitedDataFromDataSet(DataSet ds, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            // Tables go out in collection order, and an empty set raises no event.
            for (int t = 0; t < ds.Tables.Count; t++)
            {
                ExtractDelimitedData(ds.Tables[t], columnSeparator, lineTerminator, columnNamesOnFirstLine, t);
            }
        }

        public void ExtractDelimitedDataFromTable(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine)
        {
            ExtractDelimitedData(tab, columnSeparator, lineTerminator, columnNamesOnFirstLine, 0);
        }

        /// <summary>
        /// Each line holds the row's values (a null gives an empty field) joined by columnSeparator,
        /// then lineTerminator.
        /// </summary>
        private void ExtractDelimitedData(DataTable tab, string columnSeparator, string lineTerminator, bool columnNamesOnFirstLine, int tabNumber)
        {
            StringBuilder line = new StringBuilder();
            if (columnNamesOnFirstLine)
            {
                for (int c = 0; c < tab.Columns.Count; c++)
                {
                    // The separator goes before every column but the first, so three columns give
                    // "a,b,c" with no trailing separator; names and values are written unquoted.
                    line.Append(c > 0 ? columnSeparator : string.Empty).Append(tab.Columns[c].ColumnName);
                }
                OutputLine(line.Append(lineTerminator).ToString(), tabNumber);
            }
            foreach (DataRow row in tab.Rows)
            {
                // Clearing the builder here keeps the header and the previous row out of this
                // line.
                line.Length = 0;
                for (int c = 0; c < tab.Columns.Count; c++)
                {
                    // Values are formatted by their own ToString, so dates and numbers follow the
                    // current culture.
                    line.Append(c > 0 ? columnSeparator : string.Empty).Append(row[c].ToString());
                }
                OutputLine(line.Append(lineTerminator).ToString(), tabNumber);
            }
        }

        public void ExtractFixedLengthDataFromDataSet(DataSet ds, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            for (int t = 0; t < ds.Tables.Count; t++)
            {
                ExtractFixedLengthData(ds.Tables[t], lineTerminator, columnNamesOnFirstLine, allowDataTruncation, t);
            }
        }

        public void ExtractFixedLengthDataFromTable(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation)
        {
            ExtractFixedLengthData(tab, lineTerminator, columnNamesOnFirstLine, allowDataTruncation, 0);
        }

        /// <summary>
        /// A column is as wide as its MaxLength, or as its longest value where it has none. A column
        /// name longer than that is cut to the width when allowDataTruncation is set, otherwise the
        /// column widens to fit it. Values are padded on the right; lineTerminator ends each line
        /// with a new line.
        /// </summary>
        private void ExtractFixedLengthData(DataTable tab, bool lineTerminator, bool columnNamesOnFirstLine, bool allowDataTruncation, int tabNumber)
        {
            int[] widths = new int[tab.Columns.Count];
            for (int c = 0; c < tab.Columns.Count; c++)
            {
                // A DataColumn without a length limit reports MaxLength -1, which sends it to the
                // longest-value scan below; a table with no rows then gets width 0 for that
                // column.
                widths[c] = tab.Columns[c].MaxLength;
                if (widths[c] <= 0)
                {
                    foreach (DataRow row in tab.Rows)
                    {
                        widths[c] = Math.Max(widths[c], row[c].ToString().Length);
                    }
                }
                // Example: values "ab" and "abcde" give width 5; with the header "Name1234" and
                // truncation off, the width grows to 8, and with it on the header is cut to
                // "Name1".
                if (columnNamesOnFirstLine && !allowDataTruncation)
                {
                    widths[c] = Math.Max(widths[c], tab.Columns[c].ColumnName.Length);
                }
            }

            // Without a terminator, records run together and each is exactly the sum of the widths
            // long.
            string terminator = lineTerminator ? Environment.NewLine : string.Empty;
            StringBuilder line = new StringBuilder();
            if (columnNamesOnFirstLine)
            {
                for (int c = 0; c < tab.Columns.Count; c++)
                {
                    line.Append(FixedLengthValue(tab.Columns[c].ColumnName, widths[c]));
                }
                OutputLine(line.Append(terminator).ToString(), tabNumber);
            }
            foreach (DataRow row in tab.Rows)
            {
                line.Length = 0;
                for (int c = 0; c < tab.Columns.Count; c++)
                {
                    line.Append(FixedLengthValue(row[c].ToString(), widths[c]));
                }
                OutputLine(line.Append(terminator).ToString(), tabNumber);
            }
        }

        private static string FixedLengthValue(string value, int width)
        {
            // Example with width 4: "ab" becomes "ab  " and "abcdef" becomes "abcd"; a value
            // longer than a MaxLength width is cut whatever allowDataTruncation says.
            return value.Length > width ? value.Substring(0, width) : value.PadRight(width);
        }

        private void OutputLine(string outputLine, int tabNumber)
        {
            // With no subscriber the lines are built and then dropped.
            if (returnResultAsString != null)
            {
                returnResultAsString(outputLine, tabNumber);
            }
        }

        #endregion Text Methods

        #region XML Methods

        public void ExportDataTableToXmlFile(DataTable dt, string filePath)
        {
            dt.WriteXml(filePath);
        }

        public void ExportDataTableWithSchemaToXmlFile(DataTable dt, string filePath)
        {
            // WriteSchema puts the schema inline before the rows, so
            // PFDataProcessor.LoadXmlFileToDataSet reads the column types back instead of
            // inferring them.
            dt.WriteXml(filePath, XmlWriteMode.WriteSchema);
        }

        public void ExportDataTableToXmlSchemaFile(DataTable dt, string filePath)
        {
            // Only the schema is written, with no rows.
            dt.WriteXmlSchema(filePath);
        }

        public void ExportDataSetToXmlFile(DataSet ds, string filePath)
        {
            ds.WriteXml(filePath);
        }

        public void ExportDataSetWithSchemaToXmlFile(DataSet ds, string filePath)
        {
            ds.WriteXml(filePath, XmlWriteMode.WriteSchema);
        }

        public void ExportDataSetToXmlSchmaFile(DataSet ds, string filePath)
        {
            ds.WriteXmlSchema(filePath);
        }

        #endregion XML Methods
    }
}
