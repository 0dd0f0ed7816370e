/*
 * Writes messages to the console and, on request, appends them with a timestamp to a log file
 * through WriteToAppLog, which AppMessages also calls with its own file name. AppLogFilename
 * starts empty, so console logging does nothing until a caller sets it.
 */
using System;
using System.IO;
using System.Text;

namespace AppGlobals
{
    /// <summary>
    /// Messages for console programs: written to the console and, when asked, appended to AppLogFilename.
    /// </summary>
    public static class ConsoleMessages
    {
        public static string AppLogFilename { get; set; } = string.Empty;

        public static void DisplayErrorMessage(string message, bool writeToAppLog = false)
        {
            DisplayMessage("ERROR: " + message, writeToAppLog);
        }

        public static void DisplayInfoMessage(string message, bool writeToAppLog = false)
        {
            DisplayMessage(message, writeToAppLog);
        }

        public static string FormatErrorMessage(Exception ex)
        {
            return AppMessages.FormatErrorMessage(ex);
        }

        private static void DisplayMessage(string message, bool writeToAppLog)
        {
            Console.WriteLine(message);
            if (writeToAppLog)
            {
                WriteToAppLog(AppLogFilename, message);
            }
        }

        internal static void WriteToAppLog(string logFile, string message)
        {
            // An unset name turns logging into a silent no-op instead of a file error.
            if (string.IsNullOrEmpty(logFile))
                return;
            // Each call opens, appends and closes the file, creating it if absent; a line is the
            // 19-character local timestamp, a space and the message.
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
