/*
 * Shows Windows Forms message boxes through DisplayMessage, to which each Display helper passes
 * its own caption and icon with a single OK button. DisplayErrorMessage is the only helper that
 * can also log its text, through ConsoleMessages.WriteToAppLog, and FormatErrorMessage hands
 * exception formatting on to PFTextObjects.PFTextProcessor.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AppGlobals
{
    /// <summary>
    /// Message boxes for Windows Forms programs. Logged messages go to the program's log file,
    /// named after the program and kept beside it.
    /// </summary>
    public static class AppMessages
    {
        public static string AppLogFilename
        {
            // Path.ChangeExtension replaces only the last extension, so Tool.exe gives Tool.log;
            // when the process has no managed entry assembly, the name comes from the calling
            // assembly instead.
            get { return Path.ChangeExtension(AppInfo.CurrentEntryAssembly, ".log"); }
        }

        public static string FormatErrorMessage(Exception ex)
        {
            return PFTextObjects.PFTextProcessor.FormatErrorMessage(ex);
        }

        public static void DisplayErrorMessage(string message, bool writeToAppLog = false)
        {
            // The log line is written before the modal box opens, so it is recorded even while the
            // user leaves the box open.
            if (writeToAppLog)
            {
                ConsoleMessages.WriteToAppLog(AppLogFilename, message);
            }
            DisplayMessage(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void DisplayAlertMessage(string message)
        {
            DisplayMessage(message, "Alert", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public static void DisplayWarningMessage(string message)
        {
            DisplayMessage(message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void DisplayInfoMessage(string message)
        {
            DisplayMessage(message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult DisplayMessage(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Returns the button pressed; the helpers above ignore it because they offer only OK.
            return MessageBox.Show(message, caption, buttons, icon);
        }
    }
}
