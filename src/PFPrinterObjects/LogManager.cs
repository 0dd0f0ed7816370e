using System;

namespace PFPrinterObjects
{
    /// <summary>
    /// Holds the categories that LogWriter writes on each log line.
    /// </summary>
    public class LogManager
    {
        public enum Categories
        {
            Info,
            Warn,
            Error
        }
    }
}
