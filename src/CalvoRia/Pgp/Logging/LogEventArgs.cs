/*
 * Carries a log message for an event, and EventTime reads the current clock on each access rather
 * than when the event was constructed.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
	public class LogEventArgs : System.EventArgs
	{
		private string msg;

		public LogEventArgs (string msg)
		{
			this.msg = msg;
		}

		public string Message 
		{
			get 
			{
				return msg;
			}
		}

		public DateTime EventTime 
		{
			get 
			{
				return DateTime.Now;
			}
		}
	}
}
