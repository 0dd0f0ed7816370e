using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace AppGlobals
{
    /// <summary>
    /// Handler for Application.ThreadException: shows the error, writes it to the application
    /// log and the event log as set, and ends the program when CancelApplicationOnGlobalError is set.
    /// </summary>
    public static class CAppGlobalErrorHandler
    {
        public static bool WriteToAppLog { get; set; } = true;
        public static bool WriteToEventLog { get; set; } = false;
        public static bool CancelApplicationOnGlobalError { get; set; } = false;

        public static void GlobalErrorHandler(object sender, ThreadExceptionEventArgs e)
        {
            string msg = "Unhandled error: " + AppMessages.FormatErrorMessage(e.Exception);
            if (WriteToEventLog)
            {
                EventLog.WriteEntry("Application", msg, EventLogEntryType.Error);
            }
            AppMessages.DisplayErrorMessage(msg, WriteToAppLog);
            if (CancelApplicationOnGlobalError)
            {
                Application.Exit();
            }
        }
    }
}
