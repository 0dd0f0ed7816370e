using System.Data;

namespace PFDataAccessObjects
{
    /// <summary>
    /// Hands each row of a table on through returnResult, and loads tables and sets from XML files.
    /// </summary>
    public class PFDataProcessor
    {
        public delegate void ResultDelegate(DataColumnCollection columns, DataRow data, int tabNumber);
        public event ResultDelegate returnResult;

        /// <summary>
        /// Raises returnResult once for each row, with the table's columns and table number 0.
        /// </summary>
        public void ProcessDataTable(DataTable tab)
        {
            foreach (DataRow row in tab.Rows)
            {
                if (returnResult != null)
                {
                    returnResult(tab.Columns, row, 0);
                }
            }
        }

        /// <summary>
        /// The first table of the file: its schema is read from the file when the file holds one,
        /// otherwise inferred from the data.
        /// </summary>
        public DataTable LoadXmlFileToDataTable(string filePath)
        {
            DataSet ds = LoadXmlFileToDataSet(filePath);
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        public DataSet LoadXmlFileToDataSet(string filePath)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(filePath);
            return ds;
        }
    }
}
