using System;
using System.Text;

namespace PFTextObjects
{
    public class PFTextProcessor
    {
        /// <summary>
        /// Formats an exception and each of its inner exceptions: type, message and stack trace.
        /// </summary>
        public static string FormatErrorMessage(Exception ex)
        {
            StringBuilder msg = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                msg.Append(e.GetType().FullName);
                msg.Append(": ");
                msg.Append(e.Message);
                msg.Append(Environment.NewLine);
                msg.Append(e.StackTrace);
                msg.Append(Environment.NewLine);
            }
            return msg.ToString();
        }
    }
}
