/*
 * Appends one timestamped, comma-separated line to a per-day log file in a given folder.
 */
using System;
using System.Text;
using System.IO;

namespace PFPrinterObjects
{
    class LogWriter
    {
        private static string LogFileName(string name)
        {
            // The file name is the given name, an underscore, an eight-digit year-month-day stamp
            // and the .Log extension, so each day gets its own file.
            return (string.Format("{0}_{1:yyyyMMdd}.Log", name, System.DateTime.Now));
        }

        public static void Write(string from, LogManager.Categories category, string msg, string path, string name)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(System.DateTime.Now.ToShortDateString());
            sb.Append("-");
            sb.Append(System.DateTime.Now.ToLongTimeString().ToString());
            sb.Append(", ");
            // Padding keeps the category and source columns aligned when their text is short.
            sb.Append(category.ToString().PadRight(6, ' '));
            sb.Append(",");
            sb.Append(from.PadRight(13, ' '));
            sb.Append(",");
            sb.Append(msg);

            // Append mode adds to an existing file or creates a new one; the backslash join
            // assumes path has no trailing separator.
            StreamWriter sw = new StreamWriter(path + @"\" + LogFileName(name), true);
            sw.WriteLine(sb.ToString());
            sw.Flush();
            sw.Close();
        }
    }
}
